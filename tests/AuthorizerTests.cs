using Xunit;

namespace CopyProtection.Tests
{
	public class AuthorizerTests
	{
		/// <summary>
		/// The stand-in answers both calls with the offset of its challenge and refuses the licence,
		/// so the result is only this message when Authorizer removes each offset correctly.
		/// </summary>
		[Fact]
		public void CheckAuthorizationThroughStandInFailsAsNotUnlocked()
		{
			string[] authorization = (string[])CopyProtection.Authorizer.CheckAuthorization();

			Assert.Equal("FAIL", authorization[0]);
			Assert.Equal("This program must be unlocked to use", authorization[1]);
			Assert.Null(authorization[2]);
		}
	}
}
