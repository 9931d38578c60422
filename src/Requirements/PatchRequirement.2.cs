/*
 * Declares a requirement named DebugBuild whose check passes only when Utilities.IsDebugBuild
 * returns true.
 */
using System;

namespace Requirements;

public class PatchRequirement
{
    public class DebugBuild : PatchingLib.IPatchRequirement
    {
        public const string name = "DebugBuild";
        string PatchingLib.IPatchRequirement.Name => name;
        Func<bool> PatchingLib.IPatchRequirement.Checker => Valheim_Serverside.Utilities.IsDebugBuild;
    }
}
