/*
 * Reads and writes the properties of a settings object graph through dotted path strings, using
 * reflection. Get and the path form of Update split the path with TokenisePath. FindNode then
 * walks from the root through properties, array elements and list indexers until it reaches the
 * object that owns the final property. GetNode turns that property into a ConfigurationSetting.
 * UpdateNode parses the raw text with ParseAndCheck, validates it against the property's checker
 * attributes and writes it through UpdateProp. LastError is instance state: validation and failed
 * enum parses set it, and a passing validation clears it, so it reflects only the latest such
 * check.
 */
using Zenvibex.Charging.Common.BE;
using Zenvibex.Charging.Common.Logging;
using Zenvibex.Charging.Common.Settings;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Zenvibex.Charging.Common
{
  public class SettingsUpdater
  {
    /// <summary>
    /// Null after a value passes its checks, otherwise a description of what was allowed. Parse
    /// failures that throw, such as "abc" for an int, leave it unchanged and end as Error instead.
    /// </summary>
    public SettingsUpdaterError LastError { get; private set; }
    private static readonly ILogger _log = LoggerFactory.CreateLogger();
    /// <summary>
    /// Root object of the graph; every path given to Get and Update(key, ...) starts from its
    /// properties.
    /// </summary>
    private readonly object _settings;

    public SettingsUpdater(object settings)
    {
      _settings = settings;
    }

    /// <summary>
    /// Sets Key back to the full path as given (e.g. "Limits[2].Max") instead of only the last
    /// property name. An unknown path or any other failure is logged and yields null.
    /// </summary>
    public ConfigurationSetting Get(string key)
    {
      try
      {
        var tokens = TokenisePath(key);

        // A path such as "" or "..." tokenises to nothing and is rejected here, because FindNode
        // indexes the first token.
        if (tokens.Length < 1)
        {
          _log.Error("Path needs at least 1 element!");
          return null;
        }

        var setting = GetNode(_settings, tokens);
        setting.Key = key;

        return setting;          
      }
      catch (Exception exception)
      {
        _log.Error(exception, "Cannot get configuration key: {0}", key);
        return null;
      }
    }

    /// <summary>
    /// Returns NotFound, Readonly, NoChange, RestartRequired, Success or Error. Every exception is
    /// logged and turned into Error, so none reaches the caller.
    /// </summary>
    public SettingsUpdaterResult Update(string key, string rawValue)
    {
      try
      {
        var tokens = TokenisePath(key);
        if (tokens.Length < 1)
        {
          _log.Error("Path needs at least 1 element!");
          return SettingsUpdaterResult.Error;
        }
        var result = UpdateNode(_settings, tokens, rawValue);
        _log.Info("Update {0}! Path: {1} Value: {2}", result, string.Join(".", tokens), rawValue);
        return result;
      }
      catch (Exception ex)
      {
        _log.Error(ex, "Key: {0} Value: {1}", key, rawValue);
        return SettingsUpdaterResult.Error;
      }
    }

    /// <summary>
    /// Same as the path form, but for one property of an object that is already located, so no path
    /// walk is done. It relies on this catch because this UpdateNode overload has no catch of its
    /// own.
    /// </summary>
    public SettingsUpdaterResult Update(object node, string propName, string rawValue)
    {
      try
      {
        var result = UpdateNode(node, propName, rawValue);
        _log.Info("Update {0}! Value: {1}", result, rawValue);
        return result;
      }
      catch (Exception ex)
      {
        _log.Error(ex, "Value: {0}", rawValue);
        return SettingsUpdaterResult.Error;
      }
    }

    public static string[] TokenisePath(string path)
    {
      // Example: "Limits[2].Max" gives Limits, 2, Max. "%5B" and "%5D" are read as brackets, so
      // "Limits%5B2%5D" gives the same tokens. Empty pieces from adjacent separators such as "]."
      // are dropped.
      return path.Replace("%5B", "[").Replace("%5D", "]").Split('.', '[', ']').Where(t => t.Length > 0).ToArray();
    }

    /// <summary>
    /// Walks the base-type chain and returns true if the type or any base is a constructed form of
    /// the open generic, e.g. a class deriving from List&lt;Foo&gt; checked against List&lt;&gt;.
    /// Interfaces are not considered.
    /// </summary>
    static private bool IsSubclassOfGeneric(Type type, Type generic)
    {
      if (type == null || type == typeof(object))
        return false;
      if (type.IsGenericType && type.GetGenericTypeDefinition() == generic)
        return true;
      return IsSubclassOfGeneric(type.BaseType, generic);
    }

    private ConfigurationSetting GetNode(object rootNode, string[] pathTokens)
    {
      try
      {
        var findRes = FindNode(rootNode, pathTokens);
        var node = findRes.Item1;
        var propInfo = findRes.Item2;
        if (node == null || propInfo == null)
          return null;
        var propType = propInfo.PropertyType;
        // Key here is just the property name, which Get replaces with the full path. Read-only is
        // taken from ReadonlyAttribute on the property.
        var isReadonly = propInfo.GetCustomAttributes(typeof(ReadonlyAttribute), false).Length > 0;
        var isObfuscated = propInfo.GetCustomAttributes(typeof(ObfuscateAttribute), false).Length > 0;
        var setting = new ConfigurationSetting
        {
          Key = propInfo.Name,
          IsReadonly = isReadonly
        };

        if (isObfuscated)
        {
          // A property with this attribute never shows its value, not even whether it is null; the
          // same fixed row of asterisks is returned every time.
          setting.Value = "********************";
        }
        else if (propType.IsArray)
        {
          // Arrays are shown as elements joined by commas with no spaces, e.g. {1, 2, 3} gives
          // "1,2,3", which is the form UpdateNode splits on. A null array leaves Value null, while
          // an empty array gives "".
          var tmp = (Array)propInfo.GetValue(node, null);
          if (tmp != null)
          {
            setting.Value = "";
            for (var i = 0; i < tmp.Length; i++)
            {
              var val = tmp.GetValue(i);
              setting.Value += ((i > 0 ? "," : "") + val);
            }
          }
        }
        else
        {
          // Other types use ToString, so number and date text follows the current culture; a null
          // value leaves Value null.
          var propValue = propInfo.GetValue(node, null);
          if (propValue != null)
            setting.Value = propValue.ToString();
        }
        return setting;
      }
      catch (Exception exception)
      {
        _log.Error(exception, "Path: {0}", string.Join('.', pathTokens));
        return null;
      }
    }


    /// <summary>
    /// An array property is rebuilt as a whole from comma-separated text. Each element is parsed
    /// and checked with the property's attributes, so a range on an int[] limits every element. If
    /// any element fails, the update stops and nothing is written.
    /// </summary>
    private SettingsUpdaterResult UpdateNode(object rootNode, string[] pathTokens, string rawValue)
    {
      try
      {
        var findRes = FindNode(rootNode, pathTokens);
        var node = findRes.Item1;
        var propInfo = findRes.Item2;
        if (node == null || propInfo == null)
          return SettingsUpdaterResult.NotFound;
        var propType = propInfo.PropertyType;
        var checkerAttributes = propInfo.GetCustomAttributes(typeof(ICheckedValueAttribute), true);
        object parsedValue;

        if (propType.IsArray)
        {
          if (!(propType.GetElementType() is Type elementType)) return SettingsUpdaterResult.Error;

          // Empty text means an empty array, not one empty element. "1,,3" still produces an empty
          // middle token, which throws for numeric element types and ends as Error in the catch
          // below.
          var rawValues = rawValue == "" ? Array.Empty<string>() : rawValue.Split(',');
          // A new array instance replaces the old one rather than editing it in place, so
          // UpdateProp's Equals check compares two different instances.
          var array = Array.CreateInstance(elementType, rawValues.Length);
          for (int i = 0; i < array.Length; i++)
          {
            if (!ParseAndCheck(elementType, checkerAttributes, rawValues[i], out parsedValue))
              return SettingsUpdaterResult.Error;
            array.SetValue(parsedValue, i);
          }

          return UpdateProp(propInfo, node, array);
        }

        if (ParseAndCheck(propType, checkerAttributes, rawValue, out parsedValue))
          return UpdateProp(propInfo, node, parsedValue);

        return SettingsUpdaterResult.Error;
      }
      catch (Exception exception)
      {
        _log.Error(exception, "Path: {0} Value: {1}", string.Join('.', pathTokens), rawValue);
        return SettingsUpdaterResult.Error;
      }

    }

    /// <summary>
    /// Parses and writes the same way as the path version, but without a try/catch, so a
    /// FormatException from a bad number reaches Update(node, ...), which logs it and returns
    /// Error.
    /// </summary>
    private SettingsUpdaterResult UpdateNode(object node, string propName, string rawValue)
    {
      var propInfo = node.GetType().GetProperty(propName);
      if (propInfo == null)
        return SettingsUpdaterResult.NotFound;
      var propType = propInfo.PropertyType;
      var checkerAttributes = propInfo.GetCustomAttributes(typeof(ICheckedValueAttribute), true);
      object parsedValue;

      if (propType.IsArray)
      {
        if (!(propType.GetElementType() is Type elementType)) return SettingsUpdaterResult.Error;

        var rawValues = rawValue == "" ? Array.Empty<string>() : rawValue.Split(',');
        var array = Array.CreateInstance(elementType, rawValues.Length);
        for (int i = 0; i < array.Length; i++)
        {
          if (!ParseAndCheck(elementType, checkerAttributes, rawValues[i], out parsedValue))
            return SettingsUpdaterResult.Error;
          array.SetValue(parsedValue, i);
        }

        return UpdateProp(propInfo, node, array);
      }

      if (ParseAndCheck(propType, checkerAttributes, rawValue, out parsedValue))
        return UpdateProp(propInfo, node, parsedValue);

      return SettingsUpdaterResult.Error;
    }

    /// <summary>
    /// index is the token being consumed. The last token is always looked up as a property name on
    /// the current object, and the result is that object plus the PropertyInfo, which may be null.
    /// Earlier tokens step into an array element, a list indexer entry or a property value.
    /// Example: for Limits, 2, Max, Limits yields an array, "2" picks element 2, and Max is looked
    /// up on that element. A path therefore cannot end in an index: "Limits.2" gives (array, null).
    /// </summary>
    private (object, PropertyInfo) FindNode(object node, IReadOnlyList<string> pathTokens, int index = 0)
    {
      var type = node.GetType();
      if (pathTokens.Count <= index + 1)
      {
        var propInfo = type.GetProperty(pathTokens[index]);
        return (node, propInfo);
      }

      if (type.IsArray)
      {
        // int.Parse uses the current culture. A non-numeric or out-of-range index throws, and the
        // caller's catch turns it into Error or null.
        var arrayIndex = int.Parse(pathTokens[index]);
        var element = ((Array)node).GetValue(arrayIndex);
        return FindNode(element, pathTokens, index + 1);
      }

      // For List<T> and its subclasses, the token chooses the indexer. A token starting with a
      // letter needs an indexer whose first parameter is an enum. Any other token needs one whose
      // parameter is not an enum, such as List's int indexer.
      if (IsSubclassOfGeneric(type, typeof(List<>)))
      {
        var str = pathTokens[index];
        var strStartsWithLetter = char.IsLetter(str[0]);
        PropertyInfo indexerPropInfo = null;
        Type indexerParamType = null;
        foreach (var prop in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
          if (prop.Name == "Item") // Indexer
          {
            var indexParams = prop.GetIndexParameters();
            // Skips a plain property that happens to be named Item.
            if (indexParams.Length == 0) continue;
            var isEnum = indexParams[0].ParameterType.IsEnum;
            if (strStartsWithLetter && isEnum)
            {
              indexerPropInfo = prop;
              indexerParamType = indexParams[0].ParameterType;
              break;
            }
            if (!strStartsWithLetter && !isEnum)
            {
              indexerPropInfo = prop;
              indexerParamType = indexParams[0].ParameterType;
              break;
            }
          }
        }

        if (indexerPropInfo is null)
        {
          // For example, a letter token on a plain List<T> ends here; the callers' catch blocks
          // turn the exception into Error or null.
          throw new ArgumentOutOfRangeException("Couldn't find appropriate indexer for '" + str + "'");
        }

        // The key goes through the same converter as values, with no attributes. An enum key is
        // therefore matched by name with '.' read as '_', "3" becomes int 3, and a successful key
        // parse clears LastError.
        ParseAndCheck(indexerParamType, Array.Empty<object>(), str, out var key);
        var listItem = indexerPropInfo.GetValue(node, new[] { key });
        return FindNode(listItem, pathTokens, index + 1);
      }

      // For a plain object, the walk steps into the named property's value. An unknown name ends
      // the walk with (null, null), which the callers report as NotFound or null.
      var pInfo = type.GetProperty(pathTokens[index]);
      if (pInfo == null)
        return (null, null);
      var child = pInfo.GetValue(node);
      return FindNode(child, pathTokens, index + 1);
    }

    /// <summary>
    /// Parses with the invariant culture only for float, double, decimal and TimeSpan seconds; other
    /// numbers and DateTime use the current culture.
    /// </summary>
    private bool ParseAndCheck(Type type, object[] attrs, string rawValue, out object parsedValue)
    {
      // Nullable<T> targets are parsed as T, so int? accepts "5" the same way int does; empty text
      // is not turned into null.
      type = Nullable.GetUnderlyingType(type) ?? type;
      // Bad text makes these parse methods throw rather than return false, so only enum and
      // checker failures return false here. bool accepts "true" or "false" in any letter case.
      // TimeSpan text is first tried as a number of seconds, so "90" means 90 s rather than the 90
      // days TimeSpan.Parse would give, and "00:01:30" falls through to TimeSpan.Parse.
      if (type == typeof(bool))
        parsedValue = bool.Parse(rawValue);
      else if (type == typeof(sbyte))
        parsedValue = sbyte.Parse(rawValue);
      else if (type == typeof(byte))
        parsedValue = byte.Parse(rawValue);
      else if (type == typeof(short))
        parsedValue = short.Parse(rawValue);
      else if (type == typeof(ushort))
        parsedValue = ushort.Parse(rawValue);
      else if (type == typeof(int))
        parsedValue = int.Parse(rawValue);
      else if (type == typeof(uint))
        parsedValue = uint.Parse(rawValue);
      else if (type == typeof(long))
        parsedValue = long.Parse(rawValue);
      else if (type == typeof(ulong))
        parsedValue = ulong.Parse(rawValue);
      else if (type == typeof(float))
        parsedValue = float.Parse(rawValue, CultureInfo.InvariantCulture);
      else if (type == typeof(double))
        parsedValue = double.Parse(rawValue, CultureInfo.InvariantCulture);
      else if (type == typeof(decimal))
        parsedValue = decimal.Parse(rawValue, CultureInfo.InvariantCulture);
      else if (type == typeof(string))
        parsedValue = rawValue;
      else if (type == typeof(DateTime))
        parsedValue = DateTime.Parse(rawValue);
      else if (type == typeof(TimeSpan))
        parsedValue = double.TryParse(rawValue, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var tsSeconds) ? TimeSpan.FromSeconds(tsSeconds) : TimeSpan.Parse(rawValue);
      else
      {
        // Any other type is treated as an enum. Dots become underscores before a case-sensitive
        // name or numeric match, so "Mode.A" looks up member Mode_A.
        var enumRawValue = rawValue.Replace('.', '_');

        if (!Enum.TryParse(type, enumRawValue, false, out parsedValue))
        {
          // A value of the enum is passed only so that CreateErrorInformation takes its enum
          // branch; the first value from Enum.GetValues is used, and an enum with no members would
          // throw here.
          LastError = CreateErrorInformation(attrs, Enum.GetValues(type).GetValue(0));
          return false;
        }
      }

      // Every converted value, including strings and enums, is then checked against the
      // attributes.
      return IsValid(attrs, parsedValue);
    }

    private bool IsValid(object[] checkerAttributes, object value)
    {
      // Every attribute must accept the value, and an empty list accepts everything. LastError is
      // cleared on success and replaced on failure.
      var ok = checkerAttributes.All(a => ((ICheckedValueAttribute)a).Check(value));
      LastError = ok ? null : CreateErrorInformation(checkerAttributes , value);
      return ok;
    }

    /// <summary>
    /// Chooses the error shape by the runtime type of the rejected value: enum names, an interval
    /// from a range attribute, or an IP text hint. The result is null when the matching branch
    /// finds no attribute, e.g. an int without IntRangeAttribute, so LastError can be null after a
    /// failed check.
    /// </summary>
    private static SettingsUpdaterError CreateErrorInformation(object[] checkerAttributes, object propValue)
    {
      SettingsUpdaterError error = null;

      if (propValue.GetType().IsEnum)
      {
        var values = ((Enum) propValue).GetValues();
        // Each allowed value is serialised with JsonHelper, surrounding quotes are trimmed, and
        // the results are joined with ", ".
        var valuesString = string.Join(", ", values.Select(e => JsonHelper.Serialize(e).Trim('"')));
        error = new SettingsUpdaterError
        {
          Type = "Enum",
          EnumsAllowed = valuesString
        };
      }
      else if (propValue is TimeSpan)
      {
        // TimeSpan limits are reported in seconds with invariant formatting, matching how
        // ParseAndCheck reads seconds; a 1 to 60 s range gives Min "1" and Max "60".
        var str = (TimeSpanRangeAttribute) checkerAttributes.FirstOrDefault(a => a is TimeSpanRangeAttribute);
        if (str != null)
        {
          error = new SettingsUpdaterError
          {
            Type = "Interval",
            Min = str.Min.TotalSeconds.ToString(CultureInfo.InvariantCulture),
            Max = str.Max.TotalSeconds.ToString(CultureInfo.InvariantCulture)
          };
        }
        else
        {
          // Used only when no TimeSpanRangeAttribute is present; its Isolated value is reported in
          // AlsoAllowed.
          var str2 = (SemicontTimeSpanAttribute) checkerAttributes.FirstOrDefault(a => a is SemicontTimeSpanAttribute);
          if (str2 != null)
          {
            error = new SettingsUpdaterError
            {
              Type = "Interval",
              Min = str2.Min.TotalSeconds.ToString(CultureInfo.InvariantCulture),
              Max = str2.Max.TotalSeconds.ToString(CultureInfo.InvariantCulture),
              AlsoAllowed = str2.Isolated.TotalSeconds.ToString(CultureInfo.InvariantCulture)
            };
          }
        }
      }
      else if (propValue is short || propValue is int || propValue is long)
      {
        // Only short, int and long look for IntRangeAttribute; byte, uint and the other integer
        // types fall through to UnknownType.
        var intRangeAttribute = (IntRangeAttribute)checkerAttributes.FirstOrDefault(a => a is IntRangeAttribute);
        if (intRangeAttribute != null)
        {
          error = new SettingsUpdaterError
          {
            Type = "Interval",
            Min = intRangeAttribute.Min.ToString(),
            Max = intRangeAttribute.Max.ToString()
          };
        }
      }
      else if (propValue is float || propValue is double)
      {
        // float and double share FloatRangeAttribute, while decimal falls through to UnknownType.
        var r = (FloatRangeAttribute)checkerAttributes.FirstOrDefault(a => a is FloatRangeAttribute);
        if (r != null)
        {
          error = new SettingsUpdaterError
          {
            Type = "Interval",
            Min = r.Min.ToString(CultureInfo.InvariantCulture),
            Max = r.Max.ToString(CultureInfo.InvariantCulture)
          };
        }
      }
      else if (propValue is string || propValue is string[])
      {
        var ipRangeAttribute = (IPRange) checkerAttributes.FirstOrDefault(a => a is IPRange);
        if (ipRangeAttribute != null)
        {
          error = new SettingsUpdaterError
          {
            Type = "IpRange",
            Text = "Format: must be IP Address"
          };
        }

        // Both IP attributes are checked in turn, so when both are present the IPRangeOrEmpty
        // description wins because it is assigned last.
        var ipRangeOrEmptyAttribute = (IPRangeOrEmpty)checkerAttributes.FirstOrDefault(a => a is IPRangeOrEmpty);
        if (ipRangeOrEmptyAttribute != null)
        {
          error = new SettingsUpdaterError
          {
            Type = "IpRangeOrEmpty",
            Text = "Format: must be IP Address or empty"
          };
        }
      }
      else
      {
        // Any other type, such as bool, DateTime, decimal or byte, is described only by its type
        // name.
        error = new SettingsUpdaterError
        {
          Type = "UnknownType",
          Text = propValue.GetType().Name
        };
      }

      return error;
    }

    private static SettingsUpdaterResult UpdateProp(PropertyInfo propInfo, object node, object value)
    {
      // Order matters. Read-only is checked first, so it is reported even when the value is
      // unchanged. Boxed values are compared with Equals, so writing 5 over 5 gives NoChange
      // without a write. RestartRequired is returned only after an actual write.
      if (propInfo.GetCustomAttributes(typeof(ReadonlyAttribute), false).Length > 0)
        return SettingsUpdaterResult.Readonly;
      if (Equals(propInfo.GetValue(node), value))
        return SettingsUpdaterResult.NoChange;
      propInfo.SetValue(node, value);
      if (propInfo.GetCustomAttributes(typeof(RestartRequiredAttribute), false).Length > 0)
        return SettingsUpdaterResult.RestartRequired;
      return SettingsUpdaterResult.Success;
    }
  }
}
