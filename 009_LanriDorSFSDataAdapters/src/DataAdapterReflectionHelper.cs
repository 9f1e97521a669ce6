using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Concurrent;
using System.Reflection;
using IxvaTo.Common;
using IxvaTo.Common.Localization;

namespace LanriDor.SFSDataAdapters
{
  /// <inheritdoc />
  [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
  public sealed class DataAdapterAttribute : Attribute
  {
    /// <inheritdoc />
    public DataAdapterAttribute()
    {
      // Dynamic defaults to true when the attribute is applied without arguments.
      Dynamic = true;
    }

    /// <inheritdoc />
    public bool Dynamic { get; set; }
  }

  /// <summary>
  /// Helper class as a wrapper of methods for easily working with data adapters using reflection.
  /// </summary>
  public class DataAdapterReflectionHelper
  {
    /// <inheritdoc />
    public DataAdapterReflectionHelper(string typeName)
    {
      TypeName = typeName;
    }

    #region Properties

    private Type _dataAdapterType;
    private ConstructorInfo _constructorInfo;
    private ReadOnlyCollection<string> _parameterNames;

    /// <summary>
    /// Gets or sets the type name of the data adapter for the helper class.
    /// </summary>
    public string TypeName
    {
      // Returns the resolved assembly-qualified name, not the string that was set. It is null when
      // the type could not be resolved.
      get { return _dataAdapterType != null ? _dataAdapterType.AssemblyQualifiedName : null; }
      set
      {
        // Names pointing at the LanriDor.SFSDataAdapters assembly are redirected to
        // StreamingFeatureServer.SFSDataAdapters before lookup. A null value throws here.
        if (value.Contains(", LanriDor.SFSDataAdapters,"))
        {
          value = value.Replace(", LanriDor.SFSDataAdapters,", ", StreamingFeatureServer.SFSDataAdapters,");
        }

        _dataAdapterType = Type.GetType(value);
      }
    }

    /// <summary>
    /// Gets a read only collection of the data adapter's constructor parameter names.
    /// </summary>
    public ReadOnlyCollection<string> ParameterNames
    {
      get
      {
        // Computed once, then cached.
        if (_parameterNames == null)
        {
          List<string> parameterNames = new List<string>();
          foreach (ParameterInfo pi in Constructor.GetParameters())
          {
            parameterNames.Add(pi.Name);
          }
          _parameterNames = parameterNames.AsReadOnly();
        }
        return _parameterNames;
      }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the LocalizedName attribute for a constructor parameter, if any, converted to a string.
    /// </summary>
    /// <param name="parameter">Constructor parameter name from which to retrieve the attribute string.</param>
    /// <returns>LocalizedName attribute for a constructor parameter, if any, converted to a string, or the passed parameter name, if no LocalizedName attribute.</returns>
    public string GetLocalizedParameterName(string parameter)
    {
      foreach (ParameterInfo pi in Constructor.GetParameters())
      {
        if (pi.Name == parameter)
        {
          Attribute attribute = Attribute.GetCustomAttribute(pi, typeof(LocalizedNameAttribute));
          // Without the attribute, or for an unknown name, the parameter name itself is returned.
          if (attribute == null)
            break;
          return attribute.ToString();
        }
      }

      return parameter;
    }

    private ConstructorInfo Constructor
    {
      get
      {
        if (_constructorInfo == null)
          _constructorInfo = _dataAdapterType.GetConstructors()[0];
        return _constructorInfo;
      }
    }

    /// <summary>
    /// Gets a data adapter type instance given the data adapter type in the helper and the constructor parameters in the array of values.
    /// </summary>
    /// <typeparam name="T">The data adapater type that the generated data adapters is created under.</typeparam>
    /// <param name="values">The parameter values required for data adapter construction.</param>
    /// <returns>An instance of the data adapter type.</returns>
    public T GetAdapterInstance<T>(string[] values) where T : class
    {
      ConstructorInfo constructor = Constructor;
      // Every parameter must accept a string, and the value count must match. Otherwise Invoke
      // throws. The result is null if the instance is not a T.
      return constructor.Invoke(values) as T;
    }
    #endregion
  }
}
