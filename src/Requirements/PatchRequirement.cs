/*
 * Declares the DebugBuild requirement, whose checker passes only on builds compiled with DEBUG
 * defined.
 */
using System;
using PatchingLib;

namespace Requirements;

/// <summary>
/// Holds the requirements that patches can declare.
/// </summary>
public class PatchRequirement
{
	/// <summary>
	/// Requirement that is only met on debug builds.
	/// </summary>
	public class DebugBuild : IPatchRequirement
	{
		public const string name = "DebugBuild";

		string IPatchRequirement.Name => name;

		/// <summary>
		/// The check runs each time the checker is invoked, so no result is cached.
		/// </summary>
		Func<bool> IPatchRequirement.Checker => Valheim_Serverside.Utilities.IsDebugBuild;
	}
}
