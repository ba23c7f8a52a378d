/*
 * Merges a user configuration over a base configuration, and works out the reverse: a diff of
 * changed values keyed by YAML property names. Both work by walking public read-write properties
 * with reflection. ConfigurationMergerService is a thin front that keeps the base LastChange and
 * turns a null diff into an empty dictionary. ReflectionMergerService recurses through leaf
 * values, collections and nested objects. In a merge, non-null, non-default user values win, and
 * collections of items with an Id are merged item by item. In a diff, unchanged values yield null,
 * so only changed branches appear, built from dictionaries, lists and leaf values with enums as
 * ints.
 */
using System.Collections;
using System.Reflection;
using App.Model.Config;

namespace App.Service.Config;

/// <summary>
/// Generischer Service für das Mergen von Konfigurationen mit Reflection
/// </summary>
public class ConfigurationMergerService
{
    private readonly ReflectionMergerService _reflectionMerger = new();

    /// <summary>
    /// Merged User-Config in Base-Config mit Reflection
    /// </summary>
    public ConfigModel MergeConfigurations(ConfigModel baseConfig, ConfigModel userConfig)
    {
        // A null user config returns the base instance itself, not a new object.
        if (userConfig == null) return baseConfig;

        // Merge builds a fresh ConfigModel in which a non-default user LastChange would win, so it
        // is overwritten afterwards to keep the base timestamp.
        var merged = _reflectionMerger.Merge(baseConfig, userConfig);

        // LastChange aus Base-Config
        merged.LastChange = baseConfig.LastChange;

        return merged;
    }

    /// <summary>
    /// Erstellt Diff zwischen Base- und geänderter Config
    /// </summary>
    public Dictionary<string, object>? GenerateUserConfigFromChanges(ConfigModel baseConfig, ConfigModel changedConfig)
    {
        // GenerateDiff returns null when nothing differs; the ?? turns that into an empty
        // dictionary, so this method never actually returns null.
        return _reflectionMerger.GenerateDiff(baseConfig, changedConfig) ?? [];
    }
}

/// <summary>
/// Generischer Reflection-basierter Merger
/// </summary>
public class ReflectionMergerService
{
    /// <summary>
    /// Leaf types, together with any enum and the Nullable forms of these: merged by replacement
    /// and diffed by Equals, except PathModel, which is compared by its ToString.
    /// </summary>
    private static readonly HashSet<Type> PrimitiveTypes =
    [
        typeof(string),
        typeof(bool),
        typeof(int),
        typeof(long),
        typeof(double),
        typeof(float),
        typeof(decimal),
        typeof(DateTime),
        typeof(Guid),
        typeof(Model.Proxy.PathModel) // PathModel behandeln wie primitiv (via ToString)
    ];

    /// <summary>
    /// Skipped only by GenerateObjectDiff; merges still copy them, and item and positional diffs
    /// skip just Id.
    /// </summary>
    private static readonly HashSet<string> IgnoredProperties = ["Id", "LastChange"];

    /// <summary>
    /// Merged two objects using reflection
    /// </summary>
    public T Merge<T>(T baseObj, T userObj) where T : class, new()
    {
        // The result is a new T filled property by property, but nested values can still be the
        // same instances as in the inputs, e.g. when one side of a nested object is null.
        if (userObj == null) return baseObj;

        var result = new T();
        MergeObject(baseObj, userObj, result);
        return result;
    }

    /// <summary>
    /// Generiert Diff zwischen zwei Objekten
    /// </summary>
    public Dictionary<string, object>? GenerateDiff<T>(T baseObj, T changedObj) where T : class
    {
        // GenerateObjectDiff already returns null for no changes; the Count check also turns an
        // empty dictionary into null.
        var diff = GenerateObjectDiff(baseObj, changedObj);
        return diff?.Count > 0 ? diff : null;
    }

    /// <summary>
    /// Properties come from baseObj's runtime type and are read from userObj and written to result
    /// with the same PropertyInfo, so all three must be of that type.
    /// </summary>
    private void MergeObject(object baseObj, object userObj, object result)
    {
        var type = baseObj.GetType();
        var properties = GetSerializableProperties(type);

        foreach (var prop in properties)
        {
            var baseValue = prop.GetValue(baseObj);
            var userValue = prop.GetValue(userObj);

            // The declared property type, not the runtime type of the values, picks the merge
            // strategy.
            var mergedValue = MergeValue(prop.PropertyType, baseValue, userValue);
            prop.SetValue(result, mergedValue);
        }
    }

    private object? MergeValue(Type type, object? baseValue, object? userValue)
    {
        // Primitive Typen - User überschreibt immer wenn nicht null
        if (IsPrimitiveOrNullable(type))
        {
            // Checked before IsCollection, so string never reaches the collection branch.
            return MergePrimitive(type, baseValue, userValue);
        }

        // Listen/Arrays
        if (IsCollection(type))
        {
            return MergeCollection(type, baseValue, userValue);
        }

        // Komplexe Objekte
        if (baseValue == null) return userValue;
        if (userValue == null) return baseValue;

        // Reached only when both sides are non-null (a null side returns the other instance
        // unchanged); the declared type needs a public parameterless constructor.
        var result = Activator.CreateInstance(type)!;
        MergeObject(baseValue, userValue, result);
        return result;
    }

    private object? MergePrimitive(Type type, object? baseValue, object? userValue)
    {
        // User-Wert überschreibt Base-Wert wenn nicht null und nicht default
        if (userValue == null) return baseValue;

        // Example: a user port of 0 or an empty string keeps the base value, so the user side
        // cannot set an int to 0 or a string to empty; a bool false still wins because
        // IsDefaultValue never treats bools as default.
        if (IsDefaultValue(type, userValue)) return baseValue;

        return userValue;
    }

    /// <summary>
    /// Fallback order: no base list gives the user value, no user list gives the base value, and an
    /// empty user list keeps the base, so a user config cannot clear a list.
    /// </summary>
    private object? MergeCollection(Type type, object? baseValue, object? userValue)
    {
        // Wenn Base null ist, User-Wert zurückgeben
        if (baseValue is not IEnumerable baseEnumerable) return userValue;

        // Wenn User null ist, Base-Wert zurückgeben
        if (userValue is not IEnumerable userEnumerable) return baseValue;

        var baseList = baseEnumerable.Cast<object>().ToList();
        var userList = userEnumerable.Cast<object>().ToList();

        // Wenn die User-Liste leer ist, Base zurückgeben
        // Nur User-Werte verwenden wenn sie tatsächlich Inhalte haben
        if (userList.Count == 0) return baseValue;

        // Element-Typ ermitteln
        var elementType = GetCollectionElementType(type);
        // Lists of leaf values, and collection types without a resolvable element type, are
        // replaced wholesale: base [a, b] and user [c] gives [c].
        if (elementType == null || IsPrimitiveOrNullable(elementType)) return userValue;

        // Objekt-Collections mit ID-basierten Elementen
        var idProperty = elementType.GetProperty("Id");
        // Without an Id property the user list also replaces the base list entirely.
        if (idProperty == null) return userValue;

        // Base order is kept; user items with a matching Id are merged in place, and unmatched
        // ones are appended. Example: base [A1, B2], user [B2', C3] gives [A1, merge(B2, B2'),
        // C3].
        var merged = new List<object>(baseList);

        foreach (var userItem in userList)
        {
            var userId = idProperty.GetValue(userItem)?.ToString();
            // User items with a null or empty Id are dropped, not appended.
            if (string.IsNullOrEmpty(userId)) continue;

            // Ids are compared as strings. Because merged already holds appended user items, a
            // second user item with the same new Id is merged into the first instead of being
            // added twice.
            var existingIndex = merged.FindIndex(b => idProperty.GetValue(b)?.ToString() == userId);

            if (existingIndex >= 0)
            {
                // Update existing item
                var baseItem = merged[existingIndex];
                // The element type needs a parameterless constructor; the merged item replaces the
                // base item at the same index.
                var mergedItem = Activator.CreateInstance(elementType)!;
                MergeObject(baseItem, userItem, mergedItem);
                merged[existingIndex] = mergedItem;
            }
            else
            {
                // Add new item
                merged.Add(userItem);
            }
        }

        // Rebuilt as an array for array properties, otherwise as a List of the element type.
        return CreateTypedCollection(type, elementType, merged);
    }

    /// <summary>
    /// Like MergeObject, walks baseObj's runtime type, but skips Id and LastChange and keys entries
    /// by YAML name.
    /// </summary>
    private Dictionary<string, object>? GenerateObjectDiff(object baseObj, object changedObj)
    {
        var type = baseObj.GetType();
        var properties = GetSerializableProperties(type)
            .Where(p => !IgnoredProperties.Contains(p.Name));

        var diff = new Dictionary<string, object>();

        foreach (var prop in properties)
        {
            var baseValue = prop.GetValue(baseObj);
            var changedValue = prop.GetValue(changedObj);
            var yamlPropertyName = GetYamlPropertyName(prop);

            var propDiff = GenerateValueDiff(prop.PropertyType, baseValue, changedValue);
            if (propDiff != null)
            {
                diff[yamlPropertyName] = propDiff;
            }
        }

        // Null for no changes lets the parent level drop the whole branch.
        return diff.Count > 0 ? diff : null;
    }

    private object? GenerateValueDiff(Type type, object? baseValue, object? changedValue)
    {
        // Primitive Typen
        if (IsPrimitiveOrNullable(type))
        {
            return GeneratePrimitiveDiff(baseValue, changedValue);
        }

        // Collections
        if (IsCollection(type))
        {
            return GenerateCollectionDiff(type, baseValue, changedValue);
        }

        // Komplexe Objekte
        if (baseValue == null && changedValue == null) return null;
        // A nested object present only in the changed config is emitted in full; one that became
        // null yields null, i.e. no entry.
        if (baseValue == null) return MapObjectToDict(changedValue!);
        if (changedValue == null) return null;

        return GenerateObjectDiff(baseValue, changedValue);
    }

    private object? GeneratePrimitiveDiff(object? baseValue, object? changedValue)
    {
        // Sonderbehandlung für PathModel
        if (baseValue is Model.Proxy.PathModel basePath && changedValue is Model.Proxy.PathModel changedPath)
        {
            // PathModel values are equal when their string forms match; the changed PathModel
            // object itself is returned, not its string.
            return basePath.ToString() == changedPath.ToString() ? null : changedPath;
        }

        // Other leaves use object.Equals on the boxed values. A value changed to null returns
        // null, which callers read as no change. A changed enum is written as its underlying
        // integer value.
        return Equals(baseValue, changedValue) ? null : 
            // Enum zu Int konvertieren
            changedValue is Enum enumValue ? Convert.ToInt32(enumValue) : changedValue;
    }

    private object? GenerateCollectionDiff(Type type, object? baseValue, object? changedValue)
    {
        // With no base collection, the changed one is emitted in full, or nothing if it is missing
        // or maps to an empty list.
        if (baseValue is not IEnumerable baseEnumerable)
        {
            return changedValue is IEnumerable changedEnumerableNew ? MapCollectionToList(changedEnumerableNew) : null;
        }

        // A changed collection that became null produces no entry.
        if (changedValue is not IEnumerable changedEnumerable) return null;

        var baseList = baseEnumerable.Cast<object>().ToList();
        var changedList = changedEnumerable.Cast<object>().ToList();

        var elementType = GetCollectionElementType(type);
        if (elementType == null) return MapCollectionToList(changedEnumerable);

        // Leaf lists are compared in order, and any difference makes the whole changed list the
        // diff: [a, b] against [b, a] yields [b, a].
        if (IsPrimitiveOrNullable(elementType))
        {
            // Für Listen: Vergleiche Reihenfolge und Inhalte
            return ArePrimitiveCollectionsEqual(baseList, changedList) ? null : changedList;
        }

        var idProperty = elementType.GetProperty("Id");
        // Id-less object lists are compared pairwise by position; any difference emits the full
        // changed list.
        if (idProperty == null)
        {
            // Für Listen ohne ID: Vergleiche Reihenfolge und Inhalte
            return AreCollectionsEqual(baseList, changedList) ? null : MapCollectionToList(changedEnumerable);
        }

        // Prüfe, ob IDs die erste Liste identifizieren (Update) oder Reihenfolge (Umsortierung/Löschung)
        if (HasStableIds(baseList, changedList, idProperty))
        {
            // Stable Ids give a per-item diff with updates, additions and deletion markers instead
            // of the whole list.
            return GenerateCollectionDiffById(baseList, changedList, elementType, idProperty);
        }

        // Otherwise the list is compared by position and, if it changed, emitted whole.
        return GenerateCollectionDiffByPosition(baseList, changedList, elementType);
    }

    private bool HasStableIds(List<object> baseList, List<object> changedList, PropertyInfo idProperty)
    {
        // An empty list on either side is never stable, so filling or clearing a list goes the
        // positional route. Clearing base [A, B] gives an empty list as the diff, because the
        // counts differ.
        if (baseList.Count == 0 || changedList.Count == 0) return false;

        // Vergleiche ersten Element ID (beide müssen existieren)
        var baseFirstId = idProperty.GetValue(baseList[0])?.ToString();
        var changedFirstId = idProperty.GetValue(changedList[0])?.ToString();

        // Stable also needs distinct Ids within each list. Base Ids [1, 2, 3] against changed [1,
        // 3] is stable, while [2, 1] is not. This uniqueness is what keeps the ToDictionary calls
        // in GenerateCollectionDiffById from throwing.
        var hasUniqueIds = new[] { baseList, changedList }.All(list =>
            list.Select(x => idProperty.GetValue(x)?.ToString()).Distinct().Count() == list.Count);

        return baseFirstId == changedFirstId && hasUniqueIds;
    }

    private List<Dictionary<string, object>>? GenerateCollectionDiffById(List<object> baseList,
        List<object> changedList, Type elementType, PropertyInfo idProperty)
    {
        // A null Id becomes the empty-string key; HasStableIds lets at most one such item through
        // per list.
        var baseDict = baseList.ToDictionary(x => idProperty.GetValue(x)?.ToString() ?? "");
        var changedDict = changedList.ToDictionary(x => idProperty.GetValue(x)?.ToString() ?? "");

        var diffItems = new List<Dictionary<string, object>>();

        // Neue/geänderte Items
        foreach (var changedItem in changedDict)
        {
            // An Id absent from the base becomes a full item dictionary, its Id included, via
            // MapObjectToDict.
            if (!baseDict.TryGetValue(changedItem.Key, out var baseItem))
            {
                // Komplett neues Item
                diffItems.Add(MapObjectToDict(changedItem.Value));
            }
            else
            {
                // Prüfe ob Item geändert wurde
                var itemDiff = GenerateItemDiff(elementType, baseItem, changedItem.Value, idProperty);
                // Unchanged items are left out; changed ones carry only their id plus the
                // differing properties.
                if (itemDiff != null)
                {
                    diffItems.Add(itemDiff);
                }
            }
        }

        // Gelöschte Items 
        foreach (var baseItem in baseDict)
        {
            // A base Id missing from the changed list is recorded as a marker with the id and the
            // current UTC time in round-trip format. The timestamp changes on every call, so two
            // diffs of the same inputs are not equal.
            if (!changedDict.ContainsKey(baseItem.Key))
            {
                diffItems.Add(new Dictionary<string, object>
                {
                    ["id"] = baseItem.Key,
                    ["deletedAt"] = DateTime.UtcNow.ToString("O")
                });
            }
        }

        return diffItems.Count > 0 ? diffItems : null;
    }

    private List<Dictionary<string, object>>? GenerateCollectionDiffByPosition(List<object> baseList,
        List<object> changedList, Type elementType)
    {
        // Wenn die Listen unterschiedlich lang sind oder Elemente vertauscht sind,
        // ist die einfachste und sicherste Lösung, die gesamte neue Liste zurückzugeben
        if (baseList.Count != changedList.Count)
        {
            // Any change in length replaces the whole list, with each element mapped in full.
            return changedList.Select(MapObjectToDict).ToList();
        }

        // Wenn die Listen gleich lang sind, aber Elemente an anderen Positionen haben,
        // müssen wir die gesamte neue Liste zurückgeben (da unser Merge-System
        // Arrays als komplette Einheit behandelt)
        for (var i = 0; i < baseList.Count; i++)
        {
            // With equal lengths, elements are compared pairwise ignoring Id, and the first
            // differing pair makes the whole changed list the diff; a reorder of distinct items
            // shows up as such a difference.
            var itemDiff = GenerateObjectDiffIgnoringId(baseList[i], changedList[i]);
            if (itemDiff is { Count: > 0 })
            {
                return changedList.Select(MapObjectToDict).ToList();
            }
        }

        // Equal length with every pair equal apart from Id yields no diff, so Id-only changes are
        // not reported here.
        return null;
    }

    /// <summary>
    /// Same as GenerateObjectDiff except that only Id is skipped, so a difference in LastChange
    /// does count.
    /// </summary>
    private Dictionary<string, object>? GenerateObjectDiffIgnoringId(object baseObj, object changedObj)
    {
        var type = baseObj.GetType();
        var properties = GetSerializableProperties(type)
            .Where(p => p.Name != "Id");

        var diff = new Dictionary<string, object>();

        foreach (var prop in properties)
        {
            var baseValue = prop.GetValue(baseObj);
            var changedValue = prop.GetValue(changedObj);
            var yamlPropertyName = GetYamlPropertyName(prop);

            var propDiff = GenerateValueDiff(prop.PropertyType, baseValue, changedValue);
            if (propDiff != null)
            {
                diff[yamlPropertyName] = propDiff;
            }
        }

        return diff.Count > 0 ? diff : null;
    }

    private Dictionary<string, object>? GenerateItemDiff(Type type, object baseItem, object changedItem,
        PropertyInfo idProperty)
    {
        var properties = GetSerializableProperties(type);
        // The key is always the literal "id" with a string value, whatever YamlMember alias the Id
        // property has.
        var itemDiff = new Dictionary<string, object>
        {
            ["id"] = idProperty.GetValue(changedItem)?.ToString() ?? ""
        };

        var hasChanges = false;
        foreach (var prop in properties)
        {
            if (prop.Name == "Id") continue;

            var baseValue = prop.GetValue(baseItem);
            var changedValue = prop.GetValue(changedItem);
            var yamlPropertyName = GetYamlPropertyName(prop);

            var propDiff = GenerateValueDiff(prop.PropertyType, baseValue, changedValue);
            if (propDiff != null)
            {
                itemDiff[yamlPropertyName] = propDiff;
                hasChanges = true;
            }
        }

        // Null when only the id would be present.
        return hasChanges ? itemDiff : null;
    }

    /// <summary>
    /// Full snapshot used for new or replaced items. Null properties are omitted, enums become
    /// ints, and collections and nested objects are mapped recursively. Empty collections are left
    /// out, because MapCollectionToList returns null for them.
    /// </summary>
    private Dictionary<string, object> MapObjectToDict(object obj)
    {
        var type = obj.GetType();
        var properties = GetSerializableProperties(type);
        var dict = new Dictionary<string, object>();

        foreach (var prop in properties)
        {
            var value = prop.GetValue(obj);
            if (value == null) continue;

            var yamlPropertyName = GetYamlPropertyName(prop);

            if (IsPrimitiveOrNullable(prop.PropertyType))
            {
                // Enum zu Int konvertieren
                dict[yamlPropertyName] = value is Enum enumValue ? Convert.ToInt32(enumValue) : value;
            }
            else if (IsCollection(prop.PropertyType) && value is IEnumerable enumerable)
            {
                var collectionData = MapCollectionToList(enumerable);
                if (collectionData != null) dict[yamlPropertyName] = collectionData;
            }
            else
            {
                // Any other non-null value is mapped recursively as an object; a cycle of
                // references would recurse without end.
                dict[yamlPropertyName] = MapObjectToDict(value);
            }
        }

        return dict;
    }

    private object? MapCollectionToList(IEnumerable enumerable)
    {
        var list = new List<object>();

        foreach (var item in enumerable)
        {
            // Null items are dropped, and the leaf test uses each item's runtime type, so a mixed
            // list is handled element by element.
            if (item == null) continue;

            if (IsPrimitiveOrNullable(item.GetType()))
            {
                list.Add(item);
            }
            else
            {
                list.Add(MapObjectToDict(item));
            }
        }

        // An empty or all-null collection yields null rather than an empty list.
        return list.Count > 0 ? list : null;
    }

    private IEnumerable<PropertyInfo> GetSerializableProperties(Type type)
    {
        // Only public instance properties with both getter and setter, and without JsonIgnore or
        // YamlIgnore, take part in merge and diff; the filter is reevaluated on every call.
        return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p is { CanRead: true, CanWrite: true })
            .Where(p => p.GetCustomAttributes<global::System.Text.Json.Serialization.JsonIgnoreAttribute>().Any() == false)
            .Where(p => p.GetCustomAttributes<YamlDotNet.Serialization.YamlIgnoreAttribute>().Any() == false);
    }

    private string GetYamlPropertyName(PropertyInfo prop)
    {
        // YamlMember Alias zuerst prüfen
        var yamlMember = prop.GetCustomAttribute<YamlDotNet.Serialization.YamlMemberAttribute>();
        // A YamlMember alias wins; otherwise only the first letter is lowered, e.g. ProxyHost
        // becomes proxyHost and URL becomes uRL.
        if (yamlMember?.Alias != null) return yamlMember.Alias;

        // camelCase Konvertierung
        var name = prop.Name;
        return char.ToLowerInvariant(name[0]) + name[1..];
    }

    private bool IsPrimitiveOrNullable(Type type)
    {
        // Nullable is unwrapped first so int? counts like int; every enum counts as a leaf without
        // being listed.
        var underlyingType = Nullable.GetUnderlyingType(type) ?? type;
        return PrimitiveTypes.Contains(underlyingType) || underlyingType.IsEnum;
    }

    private bool IsCollection(Type type)
    {
        // String is excluded because it enumerates its chars; dictionaries and other enumerables
        // do count as collections.
        return type != typeof(string) && typeof(IEnumerable).IsAssignableFrom(type);
    }

    private bool IsDefaultValue(Type type, object value)
    {
        if (value == null) return true;

        var underlyingType = Nullable.GetUnderlyingType(type) ?? type;

        // Only string, int, DateTime and PathModel have a default here: an empty string, 0,
        // default(DateTime) and a PathModel with an empty Url.
        if (underlyingType == typeof(string)) return string.IsNullOrEmpty((string)value);
        if (underlyingType == typeof(int)) return (int)value == 0;
        if (underlyingType == typeof(bool)) return false; // bools sind nie default
        if (underlyingType == typeof(DateTime)) return (DateTime)value == default;
        if (underlyingType == typeof(Model.Proxy.PathModel))
        {
            var path = (Model.Proxy.PathModel)value;
            return string.IsNullOrEmpty(path.Url);
        }

        // Every other type, enums and long, double and decimal included, has no default, so a user
        // value of 0L or 0.0 still overrides the base.
        return !underlyingType.IsEnum && false;
    }

    private Type? GetCollectionElementType(Type collectionType)
    {
        // For a generic type the first type argument is taken, so a Dictionary<K, V> yields K.
        if (collectionType.IsGenericType)
            return collectionType.GetGenericArguments().FirstOrDefault();

        if (collectionType.IsArray)
            return collectionType.GetElementType();

        return null;
    }

    private object CreateTypedCollection(Type collectionType, Type elementType, List<object> items)
    {
        if (collectionType.IsArray)
        {
            // Arrays are rebuilt with the exact element type; SetValue throws if an item is not
            // assignable to it.
            var array = Array.CreateInstance(elementType, items.Count);
            for (var i = 0; i < items.Count; i++) array.SetValue(items[i], i);
            return array;
        }

        // Non-array targets become a List of the element type, which the later prop.SetValue needs
        // the declared property type to accept.
        var listType = typeof(List<>).MakeGenericType(elementType);
        var list = (IList)Activator.CreateInstance(listType)!;
        foreach (var item in items) list.Add(item);

        if (collectionType.IsAssignableFrom(listType)) return list;
        return list;
    }

    private bool ArePrimitiveCollectionsEqual(List<object> list1, List<object> list2)
    {
        // Order matters: the same elements in another order count as different.
        if (list1.Count != list2.Count) return false;

        for (var i = 0; i < list1.Count; i++)
        {
            if (!Equals(list1[i], list2[i])) return false;
        }

        return true;
    }

    private bool AreCollectionsEqual(List<object> list1, List<object> list2)
    {
        // Items are compared pairwise with GenerateObjectDiff, which ignores Id and LastChange, so
        // items differing only there count as equal.
        if (list1.Count != list2.Count) return false;

        for (var i = 0; i < list1.Count; i++)
        {
            // Für nicht-primitive Listen ohne ID: verwende rekursiven Vergleich
            var itemDiff = GenerateObjectDiff(list1[i], list2[i]);
            if (itemDiff is { Count: > 0 }) return false;
        }

        return true;
    }
}
