/*
 * Lets YamlDotNet read and write types that opt in to a string form. A type is accepted when it
 * has a public constructor, or a public static factory returning the type, marked with
 * YamlConstructorAttribute and taking a single string. Reading consumes one scalar and hands its
 * text to the constructor first, then to the factory. Writing emits the value's ToString as a
 * plain scalar.
 */
using System.Reflection;
using App.Core.Attributes;
using YamlDotNet.Core;
using YamlDotNet.Core.Events;
using YamlDotNet.Serialization;

namespace App.Service.Converters;

public class AttributeBasedTypeConverter : IYamlTypeConverter
{
    public bool Accepts(Type type) =>
        GetStringConstructor(type) != null || GetStringFactoryMethod(type) != null;

    public object ReadYaml(IParser parser, Type type, ObjectDeserializer rootDeserializer)
    {
        // Scalar direkt als String lesen
        var scalar = parser.Consume<Scalar>();
        // The scalar is consumed before the lookup, so the parser has already moved past it when
        // the exception below is thrown.
        string? value = scalar.Value;

        // Constructor mit Attribut finden
        var constructor = GetStringConstructor(type);

        if (constructor != null)
        {
            return constructor.Invoke([value]);
        }

        // Static Factory Method mit Attribut
        var factoryMethod = GetStringFactoryMethod(type);

        if (factoryMethod != null)
        {
            return factoryMethod.Invoke(null, [value])!;
        }

        throw new InvalidOperationException(
            $"Type {type} does not have a valid constructor or factory method for string conversion.");
    }

    public void WriteYaml(IEmitter emitter, object? value, Type type,
        ObjectSerializer serializer)
    {
        // Direkter Scalar, kein YAML-Map
        string stringValue = value?.ToString() ?? "null";
        emitter.Emit(new Scalar(stringValue));
    }

    private static ConstructorInfo? GetStringConstructor(Type type) =>
        type.GetConstructors()
            .FirstOrDefault(c =>
                c.GetCustomAttribute<YamlConstructorAttribute>() != null &&
                c.GetParameters().Length == 1 &&
                c.GetParameters()[0].ParameterType == typeof(string));

    private static MethodInfo? GetStringFactoryMethod(Type type) =>
        type.GetMethods(BindingFlags.Static | BindingFlags.Public)
            .FirstOrDefault(m =>
                m.GetCustomAttribute<YamlConstructorAttribute>() != null &&
                m.ReturnType == type &&
                m.GetParameters().Length == 1 &&
                m.GetParameters()[0].ParameterType == typeof(string));
}
