/*
 * Holds the members collected for one type and writes all types to the text cache. The converter
 * fills Properties and Methods, stores the instance only when HasMembers is true, and may cache
 * the reflected type in ResolvedType during resolution. SaveToFile then writes one [Type] section
 * per item, each followed by optional [Properties] and [Methods] sections.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Text;

namespace ImportModule
{
    class TypeDataInfo
    {
        private string _TypeName;
        private List<PropertyDataInfo> _Properties;
        private List<MethodDataInfo> _Methods;
        private Type _ResolvedType;

        /// <summary>
        /// The lists start empty and are returned directly by their properties, so callers add
        /// members to them without any copy.
        /// </summary>
        public TypeDataInfo(string typeName)
        {
            _TypeName = typeName;
            _Properties = new List<PropertyDataInfo>();
            _Methods = new List<MethodDataInfo>();
            _ResolvedType = null;
        }

        public List<PropertyDataInfo> Properties => _Properties;
        public List<MethodDataInfo> Methods => _Methods;
        public string TypeName => _TypeName;

        /// <summary>
        /// Not written to the file; ResolveTypes uses it to avoid looking the same type up again.
        /// </summary>
        public Type ResolvedType
        {
            get
            {
                return _ResolvedType;
            }
            set
            {
                _ResolvedType = value;
            }
        }

        public override string ToString()
        {
            return _TypeName;
        }

        public bool HasMembers
        {
            get
            {
                return (_Methods.Count > 0 || _Properties.Count > 0);
            }
        }

        /// <summary>
        /// Overwrites filePath as UTF-8, and Encoding.UTF8 writes a byte order mark. An empty path
        /// or a null array throws ArgumentNullException, which ConvertTypeFilesToCache catches; an
        /// empty array writes an empty file. An empty Properties or Methods list omits its section
        /// header.
        /// </summary>
        public static void SaveToFile(string filePath, TypeDataInfo[] typeDataItems)
        {
            if (String.IsNullOrEmpty(filePath))
            {
                throw new ArgumentNullException("filePath");
            }
            if (typeDataItems == null)
            {
                throw new ArgumentNullException("typeDataItems");
            }
            Encoding encoding = Encoding.UTF8;
            using (StreamWriter writer = new StreamWriter(filePath, false, encoding))
            {
                int idx;
                int limit;

                foreach (var item in typeDataItems)
                {
                    // [Type]
                    writer.WriteLine("[Type]");
                    writer.WriteLine(item.TypeName);

                    // [Properties]
                    // Name|TypeName|RefMember
                    // Name|TypeName|GetTypeName|GetMethodName
                    // Name|TypeName|||SetTypeName|SetMethodName
                    // Name||GetTypeName|GetMethodName
                    // Name||||SetTypeName|SetMethodName
                    limit = item.Properties.Count;
                    if (limit > 0)
                    {
                        writer.WriteLine("[Properties]");
                        for (idx = 0; idx < limit; idx++)
                        {
                            var property = item.Properties[idx];
                            writer.Write(property.Name);
                            // Fields are positional, so an empty type name or a missing getter is
                            // padded with extra '|'. A code property Size of type System.Int64
                            // with only a getter X.GetSize gives Size|System.Int64|X|GetSize; with
                            // no type it gives Size||X|GetSize.
                            if (!String.IsNullOrEmpty(property.PropertyTypeName))
                            {
                                writer.Write("|" + property.PropertyTypeName);
                            }
                            // When ReferencedMemberName is set, Get and Set are not written even
                            // if present.
                            if (!String.IsNullOrEmpty(property.ReferencedMemberName))
                            {
                                if (String.IsNullOrEmpty(property.PropertyTypeName))
                                {
                                    writer.Write("|");
                                }
                                writer.Write("|" + property.ReferencedMemberName);
                            }
                            else
                            {
                                if (property.Get != null)
                                {
                                    if (String.IsNullOrEmpty(property.PropertyTypeName))
                                    {
                                        writer.Write("|");
                                    }
                                    writer.Write(String.Format("|{0}|{1}", property.Get.TypeName, property.Get.MethodName));
                                }
                                // With no getter, two empty fields stand in for it, so the setter
                                // still lands in the fifth and sixth fields, as in
                                // Size||||X|SetSize.
                                if (property.Set != null)
                                {
                                    if (property.Get == null)
                                    {
                                        if (String.IsNullOrEmpty(property.PropertyTypeName))
                                        {
                                            writer.Write("|");
                                        }
                                        writer.Write("||");
                                    }
                                    writer.Write(String.Format("|{0}|{1}", property.Set.TypeName, property.Set.MethodName));
                                }
                            }
                            writer.WriteLine();
                        }
                    }

                    // [Methods]
                    // Name
                    // Name|GetTypeName|GetMethodName
                    // [@@
                    // ReturnTypeName
                    // ParamName|ParamTypeName|ParamAttributes
                    // @@]
                    limit = item.Methods.Count;
                    if (limit > 0)
                    {
                        writer.WriteLine("[Methods]");
                        for (idx = 0; idx < limit; idx++)
                        {
                            var method = item.Methods[idx];
                            writer.Write(method.Name);
                            if (method.Get != null)
                            {
                                writer.Write(String.Format("|{0}|{1}", method.Get.TypeName, method.Get.MethodName));
                            }
                            writer.WriteLine();
                            // Each resolved overload gets its own block holding the return type's
                            // full name, then one entry per parameter with its name, its type's
                            // full name and its ParameterAttributes as an integer. A method that
                            // was never resolved gets no block.
                            if (method.ResolvedMethods != null)
                            {
                                foreach (var methodInfo in method.ResolvedMethods)
                                {
                                    writer.WriteLine("[@@");
                                    writer.WriteLine(methodInfo.ReturnType.FullName);
                                    foreach (var paramInfo in methodInfo.GetParameters())
                                    {
                                        writer.WriteLine(String.Format("{0}|{1}|{2}", paramInfo.Name, paramInfo.ParameterType.FullName, (int)paramInfo.Attributes));
                                    }
                                    writer.WriteLine("@@]");
                                }
                            }
                        }
                    }
                }
                writer.Flush();
            }
        }
    }
}
