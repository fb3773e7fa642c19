using System;

namespace ImportModule
{
    /// <summary>
    /// A reference to a public static method, by type name and method name, as a type file's
    /// CodeReference, GetCodeReference or SetCodeReference gives it.
    /// </summary>
    class StaticReferenceInfo
    {
        private string _TypeName;
        private string _MethodName;

        public StaticReferenceInfo(string typeName, string methodName)
        {
            _TypeName = typeName;
            _MethodName = methodName;
        }

        public string TypeName => _TypeName;
        public string MethodName => _MethodName;
    }
}
