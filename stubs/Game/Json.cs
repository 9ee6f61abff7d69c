// Stands in for the game's save-file JSON library (Assembly-CSharp): public fields by value, GUID assets by their GUID.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Framework;

public class JSONObject
{
    internal readonly JsonNode node;

    internal JSONObject(JsonNode node)
    {
        this.node = node;
    }

    public JSONObject(string json)
    {
        node = JsonNode.Parse(json);
    }

    public string GetJSONString(bool pretty)
    {
        return node == null ? "null" : node.ToJsonString(new JsonSerializerOptions { WriteIndented = pretty });
    }
}

public class JSONSerializer
{
    public class Config
    {
        public bool SerializeObjectReferences;
    }

    public enum LogLevel
    {
        None
    }

    Config config;

    public void BeginSerialization(Config config, LogLevel logLevel)
    {
        this.config = config;
    }

    public void EndSerialization()
    {
        config = null;
    }

    public JSONObject Serialize(object value)
    {
        if (config == null)
        {
            throw new InvalidOperationException("Serialize outside BeginSerialization");
        }
        return new JSONObject(Write(value));
    }

    static JsonNode Write(object value)
    {
        switch (value)
        {
            case null:
                return null;
            case string text:
                return JsonValue.Create(text);
            case bool flag:
                return JsonValue.Create(flag);
            case Enum e:
                return JsonValue.Create(Convert.ToInt64(e, CultureInfo.InvariantCulture));
            case float number:
                return JsonValue.Create(number);
            case double number:
                return JsonValue.Create(number);
            case IConvertible number when value.GetType().IsPrimitive:
                return JsonValue.Create(number.ToInt64(CultureInfo.InvariantCulture));
            case ScriptableEnum asset:
                return asset == null ? null : JsonValue.Create(asset.GUID);
            case UnityEngine.Object _:
                return null;
            case IDictionary map:
                var pairs = new JsonArray();
                foreach (DictionaryEntry entry in map)
                {
                    pairs.Add(new JsonObject { ["key"] = Write(entry.Key), ["value"] = Write(entry.Value) });
                }
                return pairs;
            case IEnumerable list:
                var items = new JsonArray();
                foreach (object item in list)
                {
                    items.Add(Write(item));
                }
                return items;
        }
        var fields = new JsonObject();
        foreach (FieldInfo field in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            fields[field.Name] = Write(field.GetValue(value));
        }
        return fields;
    }
}

public class JSONDeserializer
{
    bool open;

    public void BeginDeserialization()
    {
        open = true;
    }

    public void EndDeserialization()
    {
        open = false;
    }

    public T Deserialize<T>(JSONObject json)
    {
        if (!open)
        {
            throw new InvalidOperationException("Deserialize outside BeginDeserialization");
        }
        return (T)Read(typeof(T), json.node);
    }

    static object Read(Type type, JsonNode node)
    {
        if (node == null)
        {
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
        Type nullable = Nullable.GetUnderlyingType(type);
        if (nullable != null)
        {
            return Read(nullable, node);
        }
        if (type == typeof(string))
        {
            return node.GetValue<string>();
        }
        if (type == typeof(bool))
        {
            return node.GetValue<bool>();
        }
        if (type.IsEnum)
        {
            return Enum.ToObject(type, node.GetValue<long>());
        }
        if (type.IsPrimitive)
        {
            return Convert.ChangeType(node.GetValue<double>(), type, CultureInfo.InvariantCulture);
        }
        if (typeof(ScriptableEnum).IsAssignableFrom(type))
        {
            ScriptableEnum asset = ScriptableEnum.GetValueFromGUID(node.GetValue<string>());
            return type.IsInstanceOfType(asset) ? asset : null;
        }
        if (type.IsArray)
        {
            JsonArray items = node.AsArray();
            Array array = Array.CreateInstance(type.GetElementType(), items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                array.SetValue(Read(type.GetElementType(), items[i]), i);
            }
            return array;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
        {
            Type[] arguments = type.GetGenericArguments();
            var map = (IDictionary)Activator.CreateInstance(type);
            foreach (JsonNode pair in node.AsArray())
            {
                object key = Read(arguments[0], pair["key"]);
                if (key != null)
                {
                    map[key] = Read(arguments[1], pair["value"]);
                }
            }
            return map;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            Type element = type.GetGenericArguments()[0];
            var list = (IList)Activator.CreateInstance(type);
            foreach (JsonNode item in node.AsArray())
            {
                list.Add(Read(element, item));
            }
            return list;
        }
        object value = Activator.CreateInstance(type);
        foreach (KeyValuePair<string, JsonNode> member in node.AsObject())
        {
            FieldInfo field = type.GetField(member.Key, BindingFlags.Instance | BindingFlags.Public);
            if (field != null)
            {
                field.SetValue(value, Read(field.FieldType, member.Value));
            }
        }
        return value;
    }
}
