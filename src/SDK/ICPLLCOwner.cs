/*
 * The owner of the SDK's UI objects, handed in by the program that builds them.
 */

namespace SOLNOTEC.SDK
{
	public interface ICPLLCOwner
	{
	}
}
