/*
 * Holds one customer definition read from binary data: a uid, level, stats, many short string
 * fields and asset names. The display name is not stored; it is fetched from Game.instance.text on
 * every read.
 */
using System.IO;

namespace Bellanor {
    public class CustomerData {
        public string uid;
        public int level;
        public int flag;
        public long recruit;
        public string gender;
        public string classtype;
        public float multiplier;
        public int power;
        public int intelligence;
        public int sociability;
        public int patience;
        /// <summary>
        /// isPackage and isBulk are kept as raw strings and are not parsed to booleans.
        /// </summary>
        public string isPackage;
        public string isBulk;
        public string ws;
        public string wa;
        public string wd;
        public string wp;
        public string wm;
        public string wt;
        public string wb;
        public string wg;
        public string ah;
        public string am;
        public string al;
        public string hh;
        public string hl;
        public string gh;
        public string gl;
        public string bh;
        public string bl;
        public string s;
        public string uh;
        public string up;
        public string us;
        public string uw;
        public string xl;
        public string xp;
        public string xr;
        public string weapon;
        public string armor;
        public string body;
        public string usable;
        public string jewel;
        public int passByLvl;
        public int l1;
        public string l1P;
        public int l2;
        public string l2P;
        public int l3;
        public string l3P;
        public string pvp1;
        public string pvp2;
        public string pvp3;
        public string miniAsset;
        /// <summary>
        /// CityCustomizationBoostData also reads hdAsset and appends "_head" to it for Power boost
        /// icons.
        /// </summary>
        public string hdAsset;
        public string hash;

        public CustomerData() { }

        public new string name {
            get {
                return Game.instance.text.GetCustomersText(this);
            }
        }

        /// <summary>
        /// Reads fields in the exact order and widths they were written in, so changing any field's
        /// width or position shifts every later read. The widths vary: level is 16-bit, flag and
        /// power are 32-bit, recruit is 64-bit, and multiplier is a 32-bit float.
        /// </summary>
        public void DeSerialize(BinaryReader reader) {
            uid = reader.ReadString();
            level = reader.ReadInt16();
            flag = reader.ReadInt32();
            recruit = reader.ReadInt64();
            gender = reader.ReadString();
            classtype = reader.ReadString();
            multiplier = reader.ReadSingle();
            power = reader.ReadInt32();
            // These three stats are single unsigned bytes, so each ranges from 0 to 255.
            intelligence = reader.ReadByte();
            sociability = reader.ReadByte();
            patience = reader.ReadByte();
            isPackage = reader.ReadString();
            isBulk = reader.ReadString();
            ws = reader.ReadString();
            wa = reader.ReadString();
            wd = reader.ReadString();
            wp = reader.ReadString();
            wm = reader.ReadString();
            wt = reader.ReadString();
            wb = reader.ReadString();
            wg = reader.ReadString();
            ah = reader.ReadString();
            am = reader.ReadString();
            al = reader.ReadString();
            hh = reader.ReadString();
            hl = reader.ReadString();
            gh = reader.ReadString();
            gl = reader.ReadString();
            bh = reader.ReadString();
            bl = reader.ReadString();
            s = reader.ReadString();
            uh = reader.ReadString();
            up = reader.ReadString();
            us = reader.ReadString();
            uw = reader.ReadString();
            xl = reader.ReadString();
            xp = reader.ReadString();
            xr = reader.ReadString();
            weapon = reader.ReadString();
            armor = reader.ReadString();
            body = reader.ReadString();
            usable = reader.ReadString();
            jewel = reader.ReadString();
            // passByLvl and l1, l2 and l3 are single bytes (0 to 255), and each l number is
            // followed by its paired string.
            passByLvl = reader.ReadByte();
            l1 = reader.ReadByte();
            l1P = reader.ReadString();
            l2 = reader.ReadByte();
            l2P = reader.ReadString();
            l3 = reader.ReadByte();
            l3P = reader.ReadString();
            pvp1 = reader.ReadString();
            pvp2 = reader.ReadString();
            pvp3 = reader.ReadString();
            miniAsset = reader.ReadString();
            hdAsset = reader.ReadString();
            hash = reader.ReadString();
        }
    }
}
