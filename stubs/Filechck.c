/*
 * Stand-in for the native copy-protection component Filechck.dll, which can't be had here.
 * It always refuses the licence. It exports just the two functions that Authorizer imports
 * and answers as the copy made for customer 725, product 725. Each reply carries the offset
 * computed from the challenge that the call received in ParmValue.
 */
#include <stdint.h>

static int Offset(int64_t challenge)
{
	return (int)(10 + challenge * 699 % 399);
}

/*
 * Answers offset + 1 when both numbers are this copy's, and the bare offset otherwise.
 */
int ValidateDLL(int64_t *CustomerNumber, int64_t *ProductNumber, int64_t *ParmValue)
{
	int offset = Offset(*ParmValue);

	if (*CustomerNumber == 725 && *ProductNumber == 725)
	{
		return offset + 1;
	}
	return offset;
}

/*
 * Stands for the licence service: writes licence type 1 (not authorized) back into ParmValue
 * and answers offset - 4 (product not authorized).
 */
int CheckLicense(int64_t *ParmValue)
{
	int offset = Offset(*ParmValue);

	*ParmValue = 1;
	return offset - 4;
}
