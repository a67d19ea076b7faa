/*
 * Packs bit flags into eight long fields, 32 bits to a field. `HasFlag` and `SetFlag` both pick
 * the field from the index through `GetField`, then test, set or clear one bit of it.
 */
using UnityEngine;

namespace Bellanor
{
    [NetworkObjectMetaData]
    public class Flags : NetworkObject
    {
        [NetworkObjectAttributeAlias("flag1")]
        public Field<long> Flag1;
        [NetworkObjectAttributeAlias("flag2")]
        public Field<long> Flag2;
        [NetworkObjectAttributeAlias("flag3")]
        public Field<long> Flag3;
        [NetworkObjectAttributeAlias("flag4")]
        public Field<long> Flag4;
        [NetworkObjectAttributeAlias("flag5")]
        public Field<long> Flag5;
        [NetworkObjectAttributeAlias("flag6")]
        public Field<long> Flag6;
        [NetworkObjectAttributeAlias("flag7")]
        public Field<long> Flag7;
        [NetworkObjectAttributeAlias("flag8")]
        public Field<long> Flag8;
        
        private Field<long> GetField(int index)
        {
            // Maps the index to a 1-based field number: index 0 gives ceil(1/32)=1, index 31 gives
            // ceil(32/32)=1, index 32 gives ceil(33/32)=2, and index 254 gives 8.
            long sectionIndex = (long)Mathf.Ceil((float)(index+1) / 32.0f);
            if (sectionIndex >= 1 && sectionIndex <= 8)
            {
                switch(sectionIndex)
                {
                    case 1: return Flag1;
                    case 2: return Flag2;
                    case 3: return Flag3;
                    case 4: return Flag4;
                    case 5: return Flag5;
                    case 6: return Flag6;
                    case 7: return Flag7;
                    case 8: return Flag8;
                }
            }
            // An index of -1 gives field 0 and an index of 300 gives 10, so null is returned and
            // the caller's `.value` access throws.
            return null;
        }

        public bool HasFlag(int index)
        {
            Debug.Assert(index >= 0);
            Debug.Assert(index < 255); // use index range 0-254

            // The bit within the chosen field is the index modulo 32, so index 33 tests bit 1 of
            // Flag2.
            int flag = 1 << (index % 32);
            long section = GetField(index).value;
            return ((flag & section) == flag);
        }

        public void SetFlag(int index, bool set = true)
        {
            Debug.Assert(index >= 0);
            Debug.Assert(index < 255); // use index range 0-254

            long flag = 1 << (index % 32);
            if (set)
            {
                GetField(index).value |= flag;
            }
            else
            {
                // ANDing with the inverted mask clears only that one bit and keeps the other flags
                // in the field.
                GetField(index).value &= ~flag;     // remove flag
            }
        }

        /// <summary>
        /// Same as calling `SetFlag(index, false)`.
        /// </summary>
        public void UnsetFlag(int index) { SetFlag(index, false); }

    }
}
