using System;
using System.Reflection;

namespace ImportModule
{
    /// <summary>
    /// One extra method of a type. It holds the static method it calls, if any, and that
    /// method's overloads once they are resolved.
    /// </summary>
    class MethodDataInfo
    {
        private string _Name;
        private StaticReferenceInfo _Get;
        private MethodInfo[] _ResolvedMethods;

        public MethodDataInfo(string name)
        {
            _Name = name;
            _Get = null;
            _ResolvedMethods = null;
        }

        public string Name => _Name;
        public StaticReferenceInfo Get
        {
            get
            {
                return _Get;
            }
            set
            {
                _Get = value;
            }
        }
        public MethodInfo[] ResolvedMethods
        {
            get
            {
                return _ResolvedMethods;
            }
            set
            {
                _ResolvedMethods = value;
            }
        }
    }
}
