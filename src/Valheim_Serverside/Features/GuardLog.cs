/*
 * The guard log: the lines the guarding features (anti-cheat, decay, portal lock, ward guard) keep
 * for the admins, each after its UTC time, in one plain file beside the world save; with the
 * activity log on, its day file carries each line as a guard event as well.
 */
using System;
using System.IO;

namespace Valheim_Serverside.Features
{
    public static class GuardLog
    {
        /// <summary>
        /// Appends the line to WORLD.guard.log beside the world save; with no world started
        /// there is nowhere for it to go, and a file that cannot be written is told in the log.
        /// </summary>
        public static void Write(string line)
        {
            World world = ZNet.World;
            if (world == null)
                return;
            ActivityLog.Guard(line);
            try
            {
                string dir = SaveSystem.GetWorldsSaveRootPath(world.m_fileSource);
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, world.m_name + ".guard.log"), DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + " UTC " + line + Environment.NewLine);
            }
            catch (Exception e)
            {
                ServersidePlugin.logger.LogWarning("Guard log: " + e.Message);
            }
        }
    }
}
