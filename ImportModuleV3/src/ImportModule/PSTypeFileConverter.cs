/*
 * Builds a text cache of the extra members that PowerShell type extension XML files add to .NET
 * types. ConvertTypeFilesToCache loads each file, and ConvertXMLToTypeData with ProcessTypeElement
 * turn every Type entry into a TypeDataInfo held in one dictionary keyed by type name, so entries
 * for the same type from several files merge. ApplyManualChanges then patches a few known members.
 * ResolveTypes can optionally use reflection, and a runspace if one is given, to fill in member
 * types and method overloads. TypeDataInfo.SaveToFile writes the result, and failures are
 * swallowed at each stage, so a bad file or an unresolvable type drops only that piece of data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ImportModule
{
    /// <summary>
    /// Stateless: every member is static, and the working data lives in the dictionary passed
    /// between methods.
    /// </summary>
    public class PSTypeFileConverter
    {
        /// <summary>
        /// Returns without writing anything when the path is empty, no files are given, or no file
        /// yields a member; otherwise the file at filePath is overwritten. resolveTypes turns on
        /// reflection lookups, and a non-null runspace lets type names be resolved through
        /// PowerShell first. No exception reaches the caller.
        /// </summary>
        public static void ConvertTypeFilesToCache(string filePath, string[] typeFiles, bool resolveTypes = false, Runspace runspace = null)
        {
            if (String.IsNullOrEmpty(filePath))
            {
                return;
            }
            if (typeFiles == null || typeFiles.Length == 0)
            {
                return;
            }
            // Shared across all files and keyed by the type name text as written, using the
            // default comparer, so case matters; a later file's members for the same name are
            // appended to the earlier entry.
            Dictionary<string, TypeDataInfo> typeDataExtenders = new Dictionary<string, TypeDataInfo>();
            foreach (var typeFileName in typeFiles)
            {
                // A file that is missing or is not well-formed XML skips only that file; the
                // remaining files are still read.
                try
                {
                    XDocument document;
                    // DTDs are ignored and no resolver is set, so no DTD or external entity is
                    // fetched while loading.
                    XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null };
                    using (XmlReader reader = XmlReader.Create(typeFileName, settings))
                    {
                        document = XDocument.Load(reader);
                    }
                    if (document != null)
                    {
                        var root = document.Root;
                        ConvertXMLToTypeData(root, ref typeDataExtenders);
                    }
                }
                catch { }
            }
            // Errors from resolution or saving are swallowed, so the caller gets no sign that the
            // cache was not written.
            try
            {
                if (typeDataExtenders.Count > 0)
                {
                    var typeDataItems = typeDataExtenders.Values.ToArray();

                    // Runs before resolution, so the converter methods it gives the WMI date
                    // methods are resolved too.
                    ApplyManualChanges(typeDataItems);
                    // Resolution runs type by type; ResolveTypes catches failures per member, so
                    // one bad member does not stop the rest.
                    if (resolveTypes) 
                    {
                        foreach (var item in typeDataItems)
                        {
                            ResolveTypes(item, runspace);
                        }
                    }

                    TypeDataInfo.SaveToFile(filePath, typeDataItems);
                }
            }
            catch { }
        }

        /// <summary>
        /// Accepts only a root element named Types, ignoring namespace and case; any other root
        /// yields nothing. Only direct Type children of the root are read.
        /// </summary>
        private static void ConvertXMLToTypeData(XElement root, ref Dictionary<string, TypeDataInfo> typeDataExtenders)
        {
            if (root == null)
            {
                return;
            }
            if (String.Equals(root.Name.LocalName, "Types", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var element in root.Elements())
                {
                    if (String.Equals(element.Name.LocalName, "Type", StringComparison.OrdinalIgnoreCase))
                    {
                        ProcessTypeElement(element, ref typeDataExtenders);
                    }
                }
            }
        }

        /// <summary>
        /// Turns one Type element into property and method entries. A type with no Name or no
        /// Members child is skipped whole. Each member needs a Name made only of letters, digits
        /// and underscores, or that member alone is skipped. Members are appended, not matched by
        /// name, so a member defined twice is listed twice.
        /// </summary>
        private static void ProcessTypeElement(XElement typeElement, ref Dictionary<string, TypeDataInfo> typeDataExtenders)
        {
            if (typeElement == null)
            {
                return;
            }
            var nameElement = FindElement(typeElement, "Name");
            if (nameElement == null)
            {
                return;
            }
            var membersElement = FindElement(typeElement, "Members");
            if (membersElement == null)
            {
                return;
            }
            TypeDataInfo typeData;
            // The type name is the element's text as is; it is neither trimmed nor checked like
            // member names are.
            string name = nameElement.Value;
            // Reuses the entry from an earlier file for the same type, so its members accumulate.
            typeDataExtenders.TryGetValue(name, out typeData);
            if (typeData == null)
            {
                typeData = new TypeDataInfo(name);
            }
            foreach (var memberElement in membersElement.Elements())
            {
                if (String.Equals(memberElement.Name.LocalName, "AliasProperty", StringComparison.OrdinalIgnoreCase))
                {
                    // nameElement and name are reused for each member; the type name stays
                    // available as typeData.TypeName.
                    nameElement = FindElement(memberElement, "Name");
                    if (nameElement == null)
                    {
                        continue;
                    }
                    name = nameElement.Value;
                    if (!IsValidMemberName(name))
                    {
                        continue;
                    }
                    var referenceElement = FindElement(memberElement, "ReferencedMemberName");
                    // A missing ReferencedMemberName gives an empty reference, which ResolveTypes
                    // and SaveToFile treat as no reference.
                    string reference = (referenceElement != null) ? referenceElement.Value : "";
                    typeData.Properties.Add(new PropertyDataInfo(name, reference));
                }
                else if (String.Equals(memberElement.Name.LocalName, "ScriptProperty", StringComparison.OrdinalIgnoreCase))
                {
                    nameElement = FindElement(memberElement, "Name");
                    if (nameElement == null)
                    {
                        continue;
                    }
                    name = nameElement.Value;
                    if (!IsValidMemberName(name))
                    {
                        continue;
                    }
                    // Script properties carry no type; it stays empty unless a later step fills
                    // it.
                    typeData.Properties.Add(new PropertyDataInfo(name));
                }
                else if (String.Equals(memberElement.Name.LocalName, "NoteProperty", StringComparison.OrdinalIgnoreCase))
                {
                    nameElement = FindElement(memberElement, "Name");
                    if (nameElement == null)
                    {
                        continue;
                    }
                    name = nameElement.Value;
                    if (!IsValidMemberName(name))
                    {
                        continue;
                    }
                    // Note properties are recorded as strings; setting PropertyType also sets
                    // PropertyTypeName, so resolution has nothing left to change for them.
                    typeData.Properties.Add(new PropertyDataInfo(name) { PropertyType = typeof(string) });
                }
                else if (String.Equals(memberElement.Name.LocalName, "ScriptMethod", StringComparison.OrdinalIgnoreCase))
                {
                    nameElement = FindElement(memberElement, "Name");
                    if (nameElement == null)
                    {
                        continue;
                    }
                    name = nameElement.Value;
                    // Script methods named ToString, in any case, are dropped along with invalid
                    // names.
                    if (!IsValidMemberName(name) || String.Equals("ToString", name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    typeData.Methods.Add(new MethodDataInfo(name));
                }
                else if (String.Equals(memberElement.Name.LocalName, "CodeProperty", StringComparison.OrdinalIgnoreCase))
                {
                    nameElement = FindElement(memberElement, "Name");
                    if (nameElement == null)
                    {
                        continue;
                    }
                    name = nameElement.Value;
                    if (!IsValidMemberName(name))
                    {
                        continue;
                    }
                    // The property is added before its references are read, so a code property
                    // with missing or invalid references is still kept, with a null Get and Set.
                    var property = new PropertyDataInfo(name);
                    typeData.Properties.Add(property);

                    var referenceElement = FindElement(memberElement, "GetCodeReference");
                    if (referenceElement != null)
                    {
                        property.Get = ProcessCodeReferenceElement(referenceElement);
                    }
                    referenceElement = FindElement(memberElement, "SetCodeReference");
                    if (referenceElement != null)
                    {
                        property.Set = ProcessCodeReferenceElement(referenceElement);
                    }
                }
                else if (String.Equals(memberElement.Name.LocalName, "CodeMethod", StringComparison.OrdinalIgnoreCase))
                {
                    nameElement = FindElement(memberElement, "Name");
                    if (nameElement == null)
                    {
                        continue;
                    }
                    name = nameElement.Value;
                    if (!IsValidMemberName(name) || String.Equals("ToString", name, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // As with code properties, the method is kept even when its CodeReference is
                    // missing or invalid.
                    var method = new MethodDataInfo(name);
                    typeData.Methods.Add(method);

                    // A code method's single reference is read from its CodeReference element.
                    var referenceElement = FindElement(memberElement, "CodeReference");
                    if (referenceElement != null)
                    {
                        method.Get = ProcessCodeReferenceElement(referenceElement);
                    }
                }
            }
            // A type that ends with no valid members is not stored. An entry taken from the
            // dictionary already had members, so it is simply stored again under the same key.
            if (typeData.HasMembers)
            {
                typeDataExtenders[typeData.TypeName] = typeData;
            }
        }

        /// <summary>
        /// Returns a reference only when TypeName is non-empty and MethodName is a valid member
        /// name; in every other case it returns null.
        /// </summary>
        private static StaticReferenceInfo ProcessCodeReferenceElement(XElement referenceElement)
        {
            if (referenceElement != null)
            {
                var typeElement = FindElement(referenceElement, "TypeName");
                if (typeElement != null)
                {
                    string typeName = typeElement.Value;
                    if (!String.IsNullOrEmpty(typeName))
                    {
                        var methodElement = FindElement(referenceElement, "MethodName");
                        if (methodElement != null)
                        {
                            string methodName = methodElement.Value;
                            if (!String.IsNullOrEmpty(methodName) && IsValidMemberName(methodName))
                            {
                                return new StaticReferenceInfo(typeName, methodName);
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first direct child whose local name matches, ignoring case and namespace, or
        /// null; later children with the same name are ignored.
        /// </summary>
        private static XElement FindElement(XElement element, string name)
        {
            foreach (var subelement in element.Elements())
            {
                if (String.Equals(subelement.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return subelement;
                }
            }
            return null;
        }

        /// <summary>
        /// Same matching as FindElement, applied to the element's attributes.
        /// </summary>
        private static XAttribute FindAttribute(XElement element, string name)
        {
            foreach (var attrib in element.Attributes())
            {
                if (String.Equals(attrib.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))
                {
                    return attrib;
                }
            }
            return null;
        }

        /// <summary>
        /// True only for a non-empty name made of letters, digits (Unicode ones included) and
        /// underscores; Length_2 passes, while Get-Item or a name containing a space fails.
        /// </summary>
        private static bool IsValidMemberName(string name)
        {
            if (String.IsNullOrEmpty(name))
            {
                return false;
            }
            foreach (var ch in name)
            {
                if (!Char.IsLetterOrDigit(ch) && ch != '_')
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Looks for a public instance property declared on the type itself, then on each base type
        /// in turn, and returns the first one found or null. GetProperty throws when more than one
        /// property at a level has the name, as with overloaded indexers; that level is then
        /// treated as having none, and the search moves on to the base type.
        /// </summary>
        private static PropertyInfo GetAmbiguousProperty(Type type, string name)
        {
            PropertyInfo property = null;
            while (type != null)
            {
                try { property = type.GetProperty(name, (BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly)); }
                catch { property = null; }
                if (property != null)
                {
                    break;
                }
                type = type.BaseType;
            }
            return property;
        }

        /// <summary>
        /// True when the name ends in a backtick followed only by digits. Scanning from the end,
        /// List`1 meets '1' and then '`' and returns true; Int32 meets '2', '3' and then 't' and
        /// returns false; an empty string returns false.
        /// </summary>
        private static bool IsGenericTypeName(string typeName)
        {
            int i = typeName.Length - 1;
            while (i >= 0)
            {
                char ch = typeName[i];
                if (!Char.IsNumber(ch))
                {
                    if (ch == '`')
                    {
                        return true;
                    }
                    break;
                }
                i--;
            }
            return false;
        }

        /// <summary>
        /// Rewrites nested generic arguments recursively. An arity already present in the base
        /// name is not added again. The arguments are split at every comma, so an argument that
        /// is itself a generic of two or more arguments is split wrongly.
        /// </summary>
        private static void _AppendGenericType(StringBuilder builder, string typeName)
        {
            // Uses the same parsing as ConvertToGenericName, but appends to the shared builder so
            // each argument can recurse.
            int idx = typeName.IndexOf('[');
            if (idx != -1 && idx < (typeName.Length - 1) && typeName[idx + 1] != ']')
            {
                // Searches backward from the last character over the characters after '[', so the
                // closing bracket found is the last ']' in the name.
                int endIdx = typeName.LastIndexOf(']', (typeName.Length - 1), (typeName.Length - 1) - idx);
                if (endIdx != -1 && idx < (endIdx - 1))
                {
                    string baseName = typeName.Substring(0, idx);
                    builder.Append(baseName);
                    string[] typeArguments = typeName.Substring(idx + 1, endIdx - (idx + 1)).Split(',');
                    if (!IsGenericTypeName(baseName))
                    {
                        builder.Append("`" + typeArguments.Length.ToString());
                    }
                    builder.Append('[');
                    for (idx = 0; idx < typeArguments.Length; idx++)
                    {
                        string item = typeArguments[idx];
                        if (idx > 0)
                        {
                            builder.Append(',');
                        }
                        _AppendGenericType(builder, item.Trim());
                    }
                    builder.Append(']');
                    return;
                }
            }
            // A name without a non-empty bracket pair, such as System.String, is appended
            // unchanged.
            builder.Append(typeName);
        }

        /// <summary>
        /// Rewrites PowerShell-style generic names into the backtick form that Type.GetType parses.
        /// For System.Collections.Generic.Dictionary[System.String,System.Int32], the base gets `2
        /// from its two arguments, giving
        /// System.Collections.Generic.Dictionary`2[System.String,System.Int32]. A name that already
        /// carries an arity keeps it, and an array name such as System.String[] is returned as
        /// given because its bracket pair is empty.
        /// </summary>
        private static string ConvertToGenericName(string typeName)
        {
            int idx = typeName.IndexOf('[');
            if (idx != -1 && idx < (typeName.Length - 1) && typeName[idx + 1] != ']')
            {
                int endIdx = typeName.LastIndexOf(']', (typeName.Length - 1), (typeName.Length - 1) - idx);
                if (endIdx != -1 && idx < (endIdx - 1))
                {
                    string baseName = typeName.Substring(0, idx);
                    StringBuilder builder = new StringBuilder(baseName);
                    string[] typeArguments = typeName.Substring(idx + 1, endIdx - (idx + 1)).Split(',');
                    if (!IsGenericTypeName(baseName))
                    {
                        builder.Append("`" + typeArguments.Length.ToString());
                    }
                    builder.Append('[');
                    for (idx = 0; idx < typeArguments.Length; idx++)
                    {
                        string item = typeArguments[idx];
                        if (idx > 0)
                        {
                            builder.Append(',');
                        }
                        _AppendGenericType(builder, item.Trim());
                    }
                    builder.Append(']');
                    return builder.ToString();
                }
            }
            return typeName;
        }

        /// <summary>
        /// Resolves a type name through PowerShell first when a runspace is given, so type
        /// accelerators and types from assemblies loaded in that session are found. It then falls
        /// back to Type.GetType on the generic-converted name, ignoring case. Returns null when
        /// neither route finds the type, and errors from both routes are swallowed.
        /// </summary>
        private static Type GetTypeFromString(string typeName, Runspace runspace)
        {
            if (runspace != null)
            {
                try
                {
                    // The name is passed as a parameter rather than spliced into the script text,
                    // so it is never parsed as script.
                    string cmd = "param($typeName) $typeName -as [type]";

                    // When the runspace is already running a pipeline that allows nested commands,
                    // a nested pipeline is required; otherwise a normal one is created.
                    using (Pipeline pipeline = (runspace.RunspaceAvailability == RunspaceAvailability.AvailableForNestedCommand) ? runspace.CreateNestedPipeline() : runspace.CreatePipeline())
                    {
                        // true marks the command text as a script rather than a command name.
                        Command command = new Command(cmd, true);
                        command.Parameters.Add("typeName", typeName);
                        pipeline.Commands.Add(command);
                        Collection<PSObject> results = pipeline.Invoke();
                        if (results != null && results.Count > 0 && results[0] != null)
                        {
                            Type type = results[0].BaseObject as Type;
                            if (type != null)
                            {
                                return type;
                            }
                        }
                    }
                }
                catch (System.Exception) { }
            }
            try
            {
                // Without an assembly-qualified name, Type.GetType searches only the calling
                // assembly and the core library; false stops it from throwing when the type is not
                // found.
                return Type.GetType(ConvertToGenericName(typeName), false, true);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Fills in type information with reflection. An alias property without a type takes the
        /// type of the referenced property on the owning type, and a code property takes the return
        /// type of its first matching public static getter, or its setter when there is no getter.
        /// A method gets every public static overload matching its getter's name. Entries already
        /// resolved are skipped, and each member has its own catch.
        /// </summary>
        private static void ResolveTypes(TypeDataInfo typeData, Runspace runspace)
        {
            if (typeData == null) { return; }

            var limit = typeData.Properties.Count;
            for (var idx = 0; idx < limit; idx++)
            {
                try
                {
                    var item = typeData.Properties[idx];
                    if (item.ResolvedProperty != null)
                    {
                        continue;
                    }
                    // This branch is for alias properties only; a type already recorded, such as a
                    // note property's string, is not overwritten.
                    if (String.IsNullOrEmpty(item.PropertyTypeName) && !String.IsNullOrEmpty(item.ReferencedMemberName))
                    {
                        // The owning type is cached once it is found; after a failed lookup it
                        // stays null and is tried again for the next alias property.
                        if (typeData.ResolvedType == null)
                        {
                            typeData.ResolvedType = GetTypeFromString(typeData.TypeName, runspace);
                        }
                        if (typeData.ResolvedType != null)
                        {
                            item.ResolvedProperty = GetAmbiguousProperty(typeData.ResolvedType, item.ReferencedMemberName);
                        }
                        // An alias never falls through to the code-reference step, even when its
                        // lookup failed.
                        continue;
                    }
                    StaticReferenceInfo reference = null;
                    // The getter wins; the setter is used only when there is no getter.
                    if (item.Get != null) { reference = item.Get; }
                    else { reference = item.Set; }
                    if (reference != null)
                    {
                        Type type = GetTypeFromString(reference.TypeName, runspace);
                        if (type != null)
                        {
                            // Matching ignores case and includes static methods inherited from
                            // base types; with overloads, the first member returned decides the
                            // type.
                            var members = type.GetMember(reference.MethodName, MemberTypes.Method, (BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy | BindingFlags.IgnoreCase));
                            if (members.Length > 0)
                            {
                                item.PropertyTypeName = ((MethodInfo)members[0]).ReturnType.FullName;
                            }
                        }
                    }
                }
                catch { }
            }
            limit = typeData.Methods.Count;
            for (var idx = 0; idx < limit; idx++)
            {
                try
                {
                    var item = typeData.Methods[idx];
                    if (item.ResolvedMethods != null)
                    {
                        continue;
                    }
                    // Methods without a getter, such as script methods, have nothing to resolve.
                    if (item.Get == null)
                    {
                        continue;
                    }
                    Type type = GetTypeFromString(item.Get.TypeName, runspace);
                    if (type != null)
                    {
                        // All overloads are kept, and SaveToFile writes one signature block for
                        // each. An empty array is stored when nothing matches, which also marks
                        // the method as done.
                        item.ResolvedMethods = Array.ConvertAll(type.GetMember(item.Get.MethodName, MemberTypes.Method, (BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy | BindingFlags.IgnoreCase)), x => (MethodInfo)x);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Patches known members that the XML alone does not describe. The DateTime property of
        /// System.DateTime becomes a string when it has no type. ManagementObject's
        /// ConvertToDateTime and ConvertFromDateTime get static references to
        /// ManagementDateTimeConverter methods unless they already have one. Type names match
        /// ignoring case.
        /// </summary>
        private static void ApplyManualChanges(TypeDataInfo[] typeDataItems)
        {
            foreach (var item in typeDataItems)
            {
                if (String.Equals(item.TypeName, "System.DateTime", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var property in item.Properties)
                    {
                        if (String.Equals(property.Name, "DateTime", StringComparison.OrdinalIgnoreCase))
                        {
                            if (String.IsNullOrEmpty(property.PropertyTypeName))
                            {
                                property.PropertyType = typeof(string);
                            }
                            // Only the first property named DateTime is considered.
                            break;
                        }
                    }
                }
                else if (String.Equals(item.TypeName, "System.Management.ManagementObject", StringComparison.OrdinalIgnoreCase))
                {
                    foreach (var method in item.Methods)
                    {
                        if (String.Equals(method.Name, "ConvertToDateTime", StringComparison.OrdinalIgnoreCase))
                        {
                            if (method.Get == null)
                            {
                                method.Get = new StaticReferenceInfo("System.Management.ManagementDateTimeConverter", "ToDateTime");
                            }
                        }
                        else if (String.Equals(method.Name, "ConvertFromDateTime", StringComparison.OrdinalIgnoreCase))
                        {
                            if (method.Get == null)
                            {
                                method.Get = new StaticReferenceInfo("System.Management.ManagementDateTimeConverter", "ToDmtfDateTime");
                            }
                        }
                    }
                }
            }
        }
    }
}
