/*
 * Hands out suffix strings of the form _N from a counter kept per assembly name in a static table,
 * so every instance created with the same name shares one sequence.
 */
using System;
using System.Collections.Generic;

namespace HwMgr
{
    public class SuffixAllocator
    {
        protected static Dictionary<string, uint> sm_SuffixTable;
        private string m_AssemblyName;

        public SuffixAllocator(string assembly)
        {
            m_AssemblyName = assembly;

            if (null == sm_SuffixTable)
            {
                sm_SuffixTable = new Dictionary<string, uint>();
            }

            if (false == sm_SuffixTable.ContainsKey(m_AssemblyName))
            {
                sm_SuffixTable[m_AssemblyName] = 0;
            }
        }

        public string GetSuffix()
        {
            // The post-increment returns the current value: a new name gives _0 and then _1, while
            // PeekSuffix shows the next value without advancing it.
            return CreateSuffix(sm_SuffixTable[m_AssemblyName]++);
        }

        public string PeekSuffix()
        {
            return CreateSuffix(sm_SuffixTable[m_AssemblyName]);
        }

        protected static string CreateSuffix(uint i)
        {
            return String.Format("_{0}", i);
        }
    }
}
