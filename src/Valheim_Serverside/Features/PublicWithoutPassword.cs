/*
 * Lets a public server start with an empty password. ParseServerArguments is pointed at
 * CommandLineArgs, which on Windows can keep empty quoted arguments by using the Win32 split. It
 * falls back to the runtime's list whenever that split fails, differs in anything but empty
 * arguments, or adds nothing. The password check then accepts a null or empty password and leaves
 * any other password to the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using FeaturesLib;
using HarmonyLib;

namespace Valheim_Serverside.Features
{
    public class PublicWithoutPassword : IFeature
    {
        public bool FeatureEnabled() => PluginConfiguration.Configuration.publicWithoutPassword.Value;

        /* the command line as Windows itself splits it, by the rules of CommandLineToArgvW */
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetCommandLineW")]
        static extern IntPtr GetCommandLineW();
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "CommandLineToArgvW")]
        static extern IntPtr CommandLineToArgvW(IntPtr commandLine, out int count);
        [DllImport("kernel32.dll", EntryPoint = "LocalFree")]
        static extern IntPtr LocalFree(IntPtr memory);

        /// <summary>
        /// Returns null when CommandLineToArgvW fails. Otherwise it copies out each string, whose
        /// pointers sit IntPtr.Size bytes apart, and frees the array in finally so the array is
        /// released even if copying throws.
        /// </summary>
        static string[] SplitAsWindows()
        {
            var argvw = CommandLineToArgvW(GetCommandLineW(), out var count);
            if (argvw == IntPtr.Zero) return null;

            try
            {
                var args = new string[count];
                for (var i = 0; i < count; i++)
                    args[i] = Marshal.PtrToStringUni(Marshal.ReadIntPtr(argvw, i * IntPtr.Size));
                return args;
            }
            finally { LocalFree(argvw); }
        }

        /* the command line as the game will read it: Environment.GetCommandLineArgs() leaves out
         * an empty quoted argument such as -password "", so on Windows the split Windows itself
         * makes is used instead, but only when it differs from the game's own list in nothing
         * other than empty arguments */
        public static string[] CommandLineArgs()
        {
            var assembled = Environment.GetCommandLineArgs();
            // Off Windows, or when the runtime reports no arguments at all, the runtime list is
            // used untouched.
            if (Environment.OSVersion.Platform != PlatformID.Win32NT || assembled.Length == 0) return assembled;

            string[] viaWin32;
            try { viaWin32 = SplitAsWindows(); }
            catch (Exception e)
            {
                ServersidePlugin.logger.LogWarning(
                    $"Command line: Windows' own split failed ({e.GetType().Name}), so the game reads its own list, which leaves out an empty argument such as -password \"\"");
                return assembled;
            }
            if (viaWin32 == null || viaWin32.Length == 0) return assembled;

            // Element 0, the program path, is skipped and empty entries are dropped from both
            // lists. For game.exe -name X -password "" both lists then give -name, X, -password,
            // so they match.
            var plain = viaWin32.Skip(1).Where(a => a.Length > 0);
            var runtime = assembled.Skip(1).Where(a => a.Length > 0);
            if (!plain.SequenceEqual(runtime))
            {
                ServersidePlugin.logger.LogWarning(
                    "Command line: Windows splits it differently from the game in more than empty arguments, so the game reads its own list, which leaves out an empty argument such as -password \"\"");
                return assembled;
            }

            var emptied = new List<string>();
            // Records the argument before each empty one, or "an argument" when that one is not a
            // switch. The example above gives -password.
            for (var i = 1; i < viaWin32.Length; i++)
                if (viaWin32[i].Length == 0)
                    emptied.Add(viaWin32[i - 1].StartsWith("-") ? viaWin32[i - 1] : "an argument");

            // If the runtime list already holds as many empty arguments, nothing is gained and
            // that list is kept. This is what happens whenever neither list has any empty
            // arguments.
            if (emptied.Count == assembled.Skip(1).Count(a => a.Length == 0)) return assembled;

            ServersidePlugin.logger.LogInfo(
                $"Command line: read as Windows split it, with the empty argument(s) the game's player leaves out, after {string.Join(", ", emptied)}");

            /* the program's own path stays as the runtime reported it */
            viaWin32[0] = assembled[0];
            return viaWin32;
        }

        /* only the source of the arguments changes, nothing else in that method does */
        [HarmonyPatch(typeof(FejdStartup), "ParseServerArguments")]
        public static class FejdStartup_ParseServerArguments_Patch
        {
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var from = AccessTools.Method(typeof(Environment), nameof(Environment.GetCommandLineArgs));
                var to = AccessTools.Method(typeof(PublicWithoutPassword), nameof(PublicWithoutPassword.CommandLineArgs));
                var code = new List<CodeInstruction>(instructions);
                var replaced = 0;
                // Only the call's target changes. Both methods are static, take no arguments and
                // return string[], so the surrounding code sees the same stack.
                foreach (var instruction in code)
                    if (instruction.Calls(from)) { instruction.operand = to; replaced++; }

                // Exactly one call is expected, so any other count aborts patching.
                if (replaced != 1) throw new System.InvalidOperationException(
                    $"FejdStartup.ParseServerArguments: found {replaced} call(s) of Environment.GetCommandLineArgs, expected 1. The game changed this method; the patch needs reviewing.");
                return code;
            }
        }

        /* an empty password is accepted for a public server; any other password is checked by the game */
        [HarmonyPatch(typeof(FejdStartup), "IsPublicPasswordValid")]
        public static class FejdStartup_IsPublicPasswordValid_Patch
        {
            static bool Prefix(string password, ref bool __result)
            {
                // A non-empty password returns true, so the game's own check runs. A null password
                // is treated as empty.
                if (!string.IsNullOrEmpty(password)) return true;

                // Returning false with __result set skips the original check and reports the
                // password as valid.
                __result = true;
                ServersidePlugin.logger.LogInfo(
                    "Public server without a password: it is listed with no lock and anyone may join");
                return false;
            }
        }
    }
}
