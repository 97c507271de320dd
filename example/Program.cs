using System;

namespace CopyProtection.Example
{
	/// <summary>
	/// Asks Authorizer whether this program may run and prints the answer, such as
	/// "FAIL: This program must be unlocked to use".
	/// </summary>
	public static class Program
	{
		public static void Main()
		{
			string[] authorization = (string[])CopyProtection.Authorizer.CheckAuthorization();
			Console.WriteLine(authorization[0] + ": " + authorization[1]);
		}
	}
}
