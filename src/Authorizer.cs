/*
 * Checks the product's license through a native library and turns the outcome into a pass/fail
 * result with a message for the user. CheckAuthorization first asks ValidateDLL whether the
 * library belongs to this customer and product, then calls CheckLicense. Before each call it sends
 * a random parameter and works out an offset from it. That offset is subtracted from the native
 * return value before the value is read. After CheckLicense, the parameter passed by reference
 * holds a license state, and an ordered chain of tests on the result and that state picks the
 * message, written through Fail or Succeed.
 */
using System;
using System.Runtime.InteropServices;

namespace CopyProtection
{
	public class Authorizer
	{
		/// <summary>
		/// Negative values are error codes and 10000 means authorized; 0 to 100 on the license
		/// check is read below as days or uses left. CPROT_OK shares the value 0 with
		/// CPROT_NEVER_AUTHORIZED.
		/// </summary>
		private const int CPROT_OK = 0;
		private const int CPROT_PRODUCT_AUTHORIZED = 10000;
		private const int CPROT_MISSING_PARM = -1;
		private const int CPROT_BAD_PARM = -2;
		private const int CPROT_BAD_UNLOCK_CODE = -3;
		private const int CPROT_PRODUCT_NOT_AUTHORIZED = -4;
		private const int CPROT_DEMO_EXPIRED = -5;
		private const int CPROT_EVAL_USES_EXPIRED = -6;
		private const int CPROT_LEASE_EXPIRED = -7;
		private const int CPROT_USES_EXHAUSED = -8;
		private const int CPROT_OPEN_DRIVE_FAILURE = -9;
		private const int CPROT_CANNOT_FIND_HARD_DRIVE = -10;
		private const int CPROT_SERVICE_INSTALL_FAILED = -11;
		private const int CPROT_SERVICE_FAILURE = -12;
		private const int CPROT_HARDDRIVE_READ_FAILURE = -13;
		private const int CPROT_HARDDRIVE_WRITE_FAILURE = -14;
		private const int CPROT_NO_ROOM_FOR_ENTRY = -15;
		private const int CPROT_FIND_ENTRY_FAILURE = -16;
		private const int CPROT_INTERNET_DLL_NOT_PRESENT = -17;
		private const int CPROT_CANNOT_LOAD_INTERNET_DLL = -18;
		private const int CPROT_ERROR_GETTING_UNLOCKING_CODE = -19;
		private const int CPROT_INVALID_LICENSE_NUMBER = -20;
		private const int CPROT_INVALID_INSTALLATION_ID = -21;
		private const int CPROT_WRONG_LICENSE_NUMBER = -22;
		private const int CPROT_LICENSE_NUMBER_ALREADY_USED = -23;
		private const int CPROT_CANNOT_ACCESS_WEB_SITE = -24;
		private const int CPROT_CONCURRENT_USERS_EXCEEDED = -25;
		private const int CPROT_UNABLE_TO_READ_FROM_MEDIA = -26;
		private const int CPROT_UNABLE_TO_WRITE_TO_MEDIA = -27;
		private const int CPROT_INVALID_MEDIA_DATA = -28;
		private const int CPROT_LICENSE_ALREADY_INSTALLED = -29;
		private const int CPROT_UNKNOWN_ERROR = -30;
		private const int CPROT_INAPPROPRIATE_FUNCTION_CALL = -31;
		private const int CPROT_LICENSE_ALREADY_RETURNED = -32;
		private const int CPROT_DLL_NOT_CUSTOMIZED = -33;
		private const int CPROT_UNDEFINED_LICENSE_CONDITION = -34;
		private const int CPROT_SUBTRACTION_AMOUNT_GREATER_THAN_USES = -35;
		private const int CPROT_USER_IS_CHANGING_DATE = -36;
		private const int CPROT_NO_DRIVE_PRESENT = -37;
		private const int CPROT_NOT_INITIALIZED = -38;
		private const int CPROT_DLLNT_MISSING = -39;
		private const int CPROT_DLL9X_MISSING = -40;
		private const int CPROT_ASTDLL_MISSING = -53;
		private const int CPROT_ASTDLL_VERSION_NOT_CURRENT = -54;
		private const int CPROT_WRITE_DOES_NOT_VERIFY = -55;
		private const int CPROT_UNABLE_VERIFY_WRITE = -56;
		private const int CPROT_FUNCTION_NOT_ALLOWED = -59;
		private const int CPROT_SERVICE_MISSING = -63;
		private const int CPROT_ERROR_GETTING_DISK_SPECIFICATRIONS = -64;
		private const int CPROT_SERVICE_VERSION_NOT_CURRENT = -65;
		private const int CPROT_CANNOT_CONNECT_TO_INTERNET = -68;
		private const int CPROT_VMWARE_ENVIRONMENT = -71;
		private const int CPROT_VPC_ENVIRONMENT = -72;
		private const int CPROT_LICENSE_READ_FAILURE = -80;
		private const int CPROT_LICENSE_WRITE_FAILURE = -81;
		/// <summary>
		/// License states, read from parmValue after CheckLicense has overwritten it. They are a
		/// separate numbering from the return codes above.
		/// </summary>
		private const int CPROT_NEVER_AUTHORIZED = 0;
		private const int CPROT_NOT_AUTHORIZED = 1;
		private const int CPROT_UNLIMITED_USAGE = 2;
		private const int CPROT_LEASE_PERIOD_LIMITED = 3;
		private const int CPROT_AUTHORIZED_USES_LIMITED = 4;
		private const int CPROT_DEMO_DAYS_LIMITED = 5;
		private const int CPROT_DEMO_USES_LIMITED = 6;
		private const int CPROT_DEMO_USES_DAYS_LIMITED = 7;
		private const int CPROT_LIMITED_NETWORK_LICENSES = 8;
		private const int CPROT_DEMO_DAYS_EXPIRED = 9;
		private const int CPROT_DEMO_USES_EXPIRED = 10;
		private const int CPROT_LEASE_PERIOD_EXPIRED = 11;
		private const int CPROT_AUTHORIZED_USES_EXPIRED = 12;
		private const int CPROT_LEASE_USES_LIMITED = 13;
		/// <summary>
		/// Written into slot 0 of the result array so callers can test a string instead of a bool.
		/// </summary>
		private const string CPROT_RETURN_TRUE = "SUCCESS";
		private const string CPROT_RETURN_FALSE = "FAIL";

		/// <summary>
		/// Both entry points take 64-bit values by reference, so the native side can write back
		/// into parmValue, which the state tests below rely on.
		/// </summary>
		[DllImport("Filechck.dll", EntryPoint = "CheckLicense")]
		private static extern int CheckLicense(ref long ParmValue);

		[DllImport("Filechck.dll", EntryPoint = "ValidateDLL")]
		private static extern int ValidateDLL(ref long CustomerNumber, ref long ProductNumber, ref long ParmValue);

		/// <summary>
		/// Private, so the class is only used through its static CheckAuthorization.
		/// </summary>
		private Authorizer()
		{
		}

		/// <summary>
		/// Returns a three-slot string array: slot 0 is SUCCESS or FAIL and slot 1 is the message.
		/// Slot 2 is never assigned and stays null. Each exception from the native calls is caught
		/// and reported in the array rather than thrown.
		/// </summary>
		public static Array CheckAuthorization()
		{
			string[] authorization = new string[3];
			long parmValue = 0L;
			double offset = 0d;
			// Sent by reference to ValidateDLL, which checks the library against these two
			// numbers.
			long customerNumber = 725L;
			long productNumber = 725L;
			int offsetBase = CPROT_DEMO_USES_EXPIRED;
			int multiplier = 699;
			int modulus = 399;
			int licenseResult;

			// The offset is offsetBase plus (parmValue × multiplier) mod modulus, with
			// multiplication done first. For example, parmValue 3 gives 3 × 699 = 2097, and 2097
			// mod 399 = 102, so the offset is 10 + 102 = 112.
			if (offsetBase != 0)
			{
				parmValue = NewRandom().Next(1, 500);
				offset = checked(offsetBase + parmValue * multiplier % modulus);
			}
			else
			{
				parmValue = 50L;
			}

			// The library check runs only when both identifying numbers are nonzero. A fresh
			// parameter and offset are drawn for this call.
			if (customerNumber != 0L && productNumber != 0L)
			{
				int validateResult;

				if (offsetBase != 0)
				{
					parmValue = NewRandom().Next(1, 500);
					offset = checked(offsetBase + parmValue * multiplier % modulus);
				}
				else
				{
					parmValue = 50L;
					offset = 0d;
				}

				try
				{
					// DllNotFoundException, caught next, is raised when Filechck.dll cannot be
					// found or loaded.
					validateResult = ValidateDLL(ref customerNumber, ref productNumber, ref parmValue);
				}
				catch (DllNotFoundException)
				{
					authorization[0] = CPROT_RETURN_FALSE;
					authorization[1] = "Authorization component not found";
					return authorization;
				}
				catch (Exception ex)
				{
					authorization[0] = CPROT_RETURN_FALSE;
					authorization[1] = "Unknown error [" + ex.Message + "]";
					return authorization;
				}

				// The library passes only when the returned value minus the offset rounds to
				// exactly 1. The checked cast throws OverflowException if the rounded difference
				// falls outside the int range.
				validateResult = checked((int)Math.Round(validateResult - offset));
				if (validateResult != 1)
				{
					authorization[0] = CPROT_RETURN_FALSE;
					authorization[1] = "One of the support DLLs in this folder is for a different product. Run setup again";
					return authorization;
				}
			}

			// This draw is 50 to 499, not 1 to 499. For example, 50 gives 50 × 699 = 34950, and
			// 34950 mod 399 = 237, so the offset is 247.
			if (offsetBase != 0)
			{
				parmValue = NewRandom().Next(50, 500);
				offset = checked(offsetBase + parmValue * multiplier % modulus);
			}
			else
			{
				parmValue = 50L;
				offset = 0d;
			}

			try
			{
				// On return, parmValue no longer holds the random number. It is compared against
				// the license-state constants from here on.
				licenseResult = CheckLicense(ref parmValue);
			}
			catch (DllNotFoundException)
			{
				authorization[0] = CPROT_RETURN_FALSE;
				authorization[1] = "Authorization component not found";
				return authorization;
			}
			catch (Exception ex)
			{
				authorization[0] = CPROT_RETURN_FALSE;
				authorization[1] = "Unknown error [" + ex.Message + "]";
				return authorization;
			}

			// The offset is removed only in the randomized branch. With the fixed value of 50, the
			// raw result is used.
			if (offsetBase != 0)
			{
				licenseResult = checked((int)Math.Round(licenseResult - offset));
			}

			// Missing-library codes are reported before any state test, whatever parmValue holds.
			if (licenseResult == CPROT_DLLNT_MISSING)
			{
				return Fail(authorization, "DLLNT.dll is missing");
			}
			if (licenseResult == CPROT_DLL9X_MISSING)
			{
				return Fail(authorization, "DLL9X.dll is missing");
			}
			// Fully authorized states succeed with an empty message, so the caller shows nothing.
			if (licenseResult == CPROT_PRODUCT_AUTHORIZED && (parmValue == CPROT_UNLIMITED_USAGE || parmValue == CPROT_LEASE_USES_LIMITED))
			{
				return Succeed(authorization, "");
			}
			if (licenseResult == CPROT_PRODUCT_AUTHORIZED && (parmValue == CPROT_LEASE_PERIOD_LIMITED || parmValue == CPROT_AUTHORIZED_USES_LIMITED))
			{
				return Succeed(authorization, "");
			}
			if (licenseResult == CPROT_PRODUCT_AUTHORIZED && parmValue == CPROT_LIMITED_NETWORK_LICENSES)
			{
				return Succeed(authorization, "");
			}
			// For demo states, a result of 0 to 100 is the count left, and 0 means the current day
			// or trial is the last one. For example, 7 under CPROT_DEMO_USES_LIMITED reports 7
			// evaluation trials left.
			if (licenseResult >= 0 && licenseResult <= 100 && parmValue == CPROT_DEMO_DAYS_LIMITED)
			{
				if (licenseResult == 0)
				{
					return Succeed(authorization, "This program is running in Evaluation mode. This is your last day of evaluation");
				}
				return Succeed(authorization, "This program is running in Evaluation mode. You have " + licenseResult.ToString() + " days left");
			}
			if (licenseResult >= 0 && licenseResult <= 100 && parmValue == CPROT_DEMO_USES_LIMITED)
			{
				if (licenseResult == 0)
				{
					return Succeed(authorization, "This program is running in Evaluation mode. This is your last evaluation trial");
				}
				return Succeed(authorization, "This program is running in Evaluation mode. You have " + licenseResult.ToString() + " evaluation trials left");
			}
			if (licenseResult >= 0 && licenseResult <= 100 && parmValue == CPROT_DEMO_USES_DAYS_LIMITED)
			{
				if (licenseResult == 0)
				{
					return Succeed(authorization, "This program is running in Evaluation mode. This is your last day of evaluation");
				}
				return Succeed(authorization, "This program is running in Evaluation mode. You have " + licenseResult.ToString() + " evaluation days left");
			}
			// For the combined days-and-uses demo, any negative result fails. -7 reads as uses
			// being used up and every other negative value as the period ending.
			if (licenseResult < 0 && parmValue == CPROT_DEMO_USES_DAYS_LIMITED)
			{
				if (licenseResult == CPROT_LEASE_EXPIRED)
				{
					return Fail(authorization, "Your evaluations are over");
				}
				return Fail(authorization, "The evaluation period has expired");
			}
			// For lease states, 0 to 48 is a warning of days remaining, not a failure. An exact
			// 10000 with these states was already accepted above.
			if (licenseResult >= 0 && licenseResult <= 48 && (parmValue == CPROT_LEASE_PERIOD_LIMITED || parmValue == CPROT_LEASE_USES_LIMITED))
			{
				if (licenseResult == 0)
				{
					return Succeed(authorization, "This is the last day of your license period");
				}
				return Succeed(authorization, "This program's licence period is about to expire. You have " + licenseResult.ToString() + " days left in this license period");
			}
			// Each expiry message needs both the matching error code and the matching state. A
			// code paired with some other state falls through to the switch or to the generic
			// failure.
			if (licenseResult == CPROT_PRODUCT_NOT_AUTHORIZED && parmValue == CPROT_NOT_AUTHORIZED)
			{
				return Fail(authorization, "This program must be unlocked to use");
			}
			if (licenseResult == CPROT_DEMO_EXPIRED && parmValue == CPROT_DEMO_DAYS_EXPIRED)
			{
				return Fail(authorization, "The evaluation period has expired");
			}
			if (licenseResult == CPROT_EVAL_USES_EXPIRED && parmValue == CPROT_DEMO_USES_EXPIRED)
			{
				return Fail(authorization, "There are no more evaluation uses");
			}
			if (licenseResult == CPROT_LEASE_EXPIRED && parmValue == CPROT_LEASE_PERIOD_EXPIRED)
			{
				return Fail(authorization, "The lease period has expired");
			}
			if (licenseResult == CPROT_USES_EXHAUSED && parmValue == CPROT_AUTHORIZED_USES_EXPIRED)
			{
				return Fail(authorization, "All uses have been exhausted");
			}

			// Maps the remaining error codes to messages regardless of license state. Codes not
			// listed here, such as -9 or -24, reach the generic failure below.
			switch (licenseResult)
			{
				case CPROT_SERVICE_INSTALL_FAILED:
					return Fail(authorization, "Unable to install Windows Service");
				case CPROT_SERVICE_FAILURE:
					return Fail(authorization, "Windows Service failure");
				case CPROT_HARDDRIVE_READ_FAILURE:
					return Fail(authorization, "Unable to read from hard drive");
				case CPROT_HARDDRIVE_WRITE_FAILURE:
					return Fail(authorization, "Unable to write to hard drive");
				case CPROT_NO_ROOM_FOR_ENTRY:
					return Fail(authorization, "License access failure 1");
				case CPROT_FIND_ENTRY_FAILURE:
					return Fail(authorization, "License access failure 2");
				case CPROT_CONCURRENT_USERS_EXCEEDED:
					return Fail(authorization, "Maximum number of cuncurrent users exceeded");
				case CPROT_UNABLE_TO_READ_FROM_MEDIA:
					return Fail(authorization, "Unable to read USB Key");
				case CPROT_UNABLE_TO_WRITE_TO_MEDIA:
					return Fail(authorization, "Unable to write to USB Key");
				case CPROT_DLL_NOT_CUSTOMIZED:
					return Fail(authorization, "Publisher supplied non-customized DLL");
				case CPROT_UNDEFINED_LICENSE_CONDITION:
					return Fail(authorization, "License state undefined - reinstall authorization");
				case CPROT_USER_IS_CHANGING_DATE:
					return Fail(authorization, "Securtiy bypass attempted - product must be reauthorized");
				case CPROT_ASTDLL_MISSING:
					return Fail(authorization, "File astdll.dll is missing");
				case CPROT_ASTDLL_VERSION_NOT_CURRENT:
					return Fail(authorization, "File astdll.dll is not current");
				case CPROT_WRITE_DOES_NOT_VERIFY:
					return Fail(authorization, "Media is bad or computer is not writing correctly");
				case CPROT_UNABLE_VERIFY_WRITE:
					return Fail(authorization, "Media defective or computer not reading correctly");
				case CPROT_SERVICE_MISSING:
					return Fail(authorization, " File astsrv.exe is missing");
				case CPROT_ERROR_GETTING_DISK_SPECIFICATRIONS:
					return Fail(authorization, "File dllnt.dll is not current version");
				case CPROT_SERVICE_VERSION_NOT_CURRENT:
					return Fail(authorization, "File astsrv.exe is not current version");
				case CPROT_VMWARE_ENVIRONMENT:
					return Fail(authorization, "This product will not work in a VMWare environment");
				case CPROT_VPC_ENVIRONMENT:
					return Fail(authorization, "This product will not work in a Virtual PC environment");
				case CPROT_LICENSE_READ_FAILURE:
					return Fail(authorization, "Error reading license data");
				case CPROT_LICENSE_WRITE_FAILURE:
					return Fail(authorization, "Error writing license data");
			}

			// Anything but exactly 10000 fails with a generic message. 10000 with a state that no
			// earlier test matched still succeeds silently.
			if (licenseResult != CPROT_PRODUCT_AUTHORIZED)
			{
				return Fail(authorization, "Unknown error");
			}
			return Succeed(authorization, "");
		}

		/// <summary>
		/// Seeds a new generator from the clock each time. The remainder by 2147483647 keeps the
		/// seed within int, so the checked cast cannot overflow for a non-negative tick count. Two
		/// calls within the same tick yield the same sequence.
		/// </summary>
		private static Random NewRandom()
		{
			return new Random(checked((int)(DateTime.Now.Ticks % 2147483647L)));
		}

		/// <summary>
		/// Overwrites slots 0 and 1 of the caller's array and returns that same array, so callers
		/// can return its result directly.
		/// </summary>
		private static string[] Fail(string[] authorization, string message)
		{
			authorization[0] = CPROT_RETURN_FALSE;
			authorization[1] = message;
			return authorization;
		}

		/// <summary>
		/// Same shape as Fail but marks success. An empty message means there is nothing to show
		/// the user.
		/// </summary>
		private static string[] Succeed(string[] authorization, string message)
		{
			authorization[0] = CPROT_RETURN_TRUE;
			authorization[1] = message;
			return authorization;
		}
	}
}
