// Stand-in for Unity's MissingComponentException (UnityEngine).
using System;

namespace UnityEngine
{
    public class MissingComponentException : Exception
    {
        public MissingComponentException(string message) : base(message) { }
    }
}
