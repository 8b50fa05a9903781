// Replacement for the maker's toolkit value references: a constant int.
using System;

namespace Values
{
    [Serializable]
    public class IntValueRef
    {
        private int _value;

        public IntValueRef(int value) => _value = value;

        public static explicit operator int(IntValueRef v) => v._value;
    }
}
