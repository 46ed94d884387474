/*
 * Keeps latches in an in-memory list in insertion order, without rejecting duplicates, for lookup
 * and removal by name.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace HwMgr.Latches
{
    internal class LatchRegistry
    {
        private List<LatchBase> m_list;

        public LatchRegistry ()
        {
            m_list = new List<LatchBase>();
        }

        public void Add(List<LatchBase> newLatches)
        {
            foreach (LatchBase latch in newLatches)
            {
                this.m_list.Add (latch);
            }
        }

        /// <summary>
        /// Removes only the first latch whose name matches exactly.
        /// </summary>
        public LatchBase Remove(String latchName)
        {
            LatchBase latch = null;
            latch = (from item in this.m_list
                     where item.Name == latchName
                     select item).FirstOrDefault();
            if (latch != null)
            {
                this.m_list.Remove (latch);    
            }

            return latch;
        }

        /// <summary>
        /// Returns the first latch in list order whose name equals name or starts with it: with
        /// "Temp_10" added before "Temp_1", Find("Temp_1") returns "Temp_10".
        /// </summary>
        public LatchBase Find(String name)
        {
            foreach (var latch in m_list)
            {
                if (latch.Name == name)
                {
                    return latch;
                }
                else if (latch.Name.StartsWith(name))
                {
                    return latch;
                }
            }
            return null;
        }
    }
}
