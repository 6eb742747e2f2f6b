// STAND-IN for the maker's gift-key reader, which can't be had. It recognises no gift key:
// ReadGift answers null for every key, so activation goes on to the key server (unreachable
// here) and the licence check stays in force.
using System;

namespace DiskSpaceTrial
{
    public static class TrialCore
    {
        public class GiftKey
        {
            public DateTime Issued;
            public int Id;
            public int Days;
            public int Months;
        }

        public static GiftKey ReadGift(string key) { return null; }
    }
}
