using HarmonyLib;

namespace Valheim_Serverside;

/// <summary>
/// This class is used to store utility functions.
/// </summary>
public class Utilities
{
	/// <summary>
	/// This function is used to check if the build is set to debug mode.
	/// </summary>
	/// <returns>true on debug builds, false otherwise.</returns>
	public static bool IsDebugBuild()
	{
#if DEBUG
		return true;
#else
		return false;
#endif
	}
}
