/*
 * Holds a worker level's xp, which DeSerialize reads as a single 8-byte long.
 */
using System.IO;

namespace Bellanor
{
    public class WorkerLevelData
    {
        public long xp;

        public WorkerLevelData ()
        {
        }

        public void DeSerialize (BinaryReader reader)
        {
            this.xp = (long)reader.ReadInt64();
        }
    }
}
