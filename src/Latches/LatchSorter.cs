//-----------------------------------------------------------------------------
// LatchSorter.cs
//  
//  Mechanism to be used for providing a common sorting of LatchBase objects.
//  
// 
//-----------------------------------------------------------------------------
using System.Collections;
using System.Collections.Generic;

namespace HwMgr.Latches
{
   /// <summary>
   /// Orders latches by Name with a culture-sensitive string comparison.
   /// </summary>
   public class LatchSorter : IComparer<LatchBase>
   {
      public LatchSorter()
      {
      }

      public int Compare(LatchBase obj1, LatchBase obj2)
      {
         LatchBase xName = obj1;
         LatchBase yName = obj2;
         // A null latch throws here, because its Name is read without a check.
         return string.Compare(xName.Name, yName.Name);
      }
   }
}
