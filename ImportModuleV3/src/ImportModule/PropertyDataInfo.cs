/*
 * Describes one extended property: its name, an optional referenced member for alias properties,
 * static getter and setter references for code properties, and its type as both a name and a Type.
 * Setting PropertyType or ResolvedProperty also updates PropertyTypeName, so the name written by
 * TypeDataInfo.SaveToFile follows whichever of them was set last.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Reflection;

namespace ImportModule
{
    class PropertyDataInfo
    {
        private string _Name;
        private string _ReferencedMemberName;
        private string _PropertyTypeName;
        private Type _PropertyType;
        private StaticReferenceInfo _Set;
        private StaticReferenceInfo _Get;
        private PropertyInfo _ResolvedProperty;

        /// <summary>
        /// referenceName defaults to an empty string, which the converter and the writer treat as
        /// no reference; the type name starts empty, not null.
        /// </summary>
        public PropertyDataInfo(string name, string referenceName = "")
        {
            _Name = name;
            _ReferencedMemberName = referenceName;
            _Set = _Get = null;
            _PropertyTypeName = "";
            _PropertyType = null;
        }

        public string Name => _Name;
        public string ReferencedMemberName
        {
            get
            {
                return _ReferencedMemberName;
            }
            set
            {
                _ReferencedMemberName = value;
            }
        }
        public string PropertyTypeName
        {
            get
            {
                return _PropertyTypeName;
            }
            set
            {
                _PropertyTypeName = value;
            }
        }
        /// <summary>
        /// Setting null clears the Type but keeps the previous type name.
        /// </summary>
        public Type PropertyType
        {
            get
            {
                return _PropertyType;
            }
            set
            {
                _PropertyType = value;
                if (_PropertyType != null)
                {
                    _PropertyTypeName = _PropertyType.FullName;
                }
            }
        }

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
        public StaticReferenceInfo Set
        {
            get
            {
                return _Set;
            }
            set
            {
                _Set = value;
            }
        }
        public override string ToString()
        {
            return _Name;
        }

        /// <summary>
        /// Hidden from property grids. Setting a property that has a type copies that type into
        /// both PropertyType and PropertyTypeName; setting null changes neither.
        /// </summary>
        [Browsable(false)]
        public PropertyInfo ResolvedProperty
        {
            get
            {
                return _ResolvedProperty;
            }
            set
            {
                _ResolvedProperty = value;
                if (_ResolvedProperty != null)
                {
                    if (_ResolvedProperty.PropertyType != null)
                    {
                        _PropertyTypeName = _ResolvedProperty.PropertyType.FullName;
                        _PropertyType = _ResolvedProperty.PropertyType;
                    }
                }
            }
        }
    }
}
