using System;
using System.Web;
using System.Text.Json;
using HotChocolate.Features;
using HotChocolate.Language;
using HotChocolate.Text.Json;
using HotChocolate.Types;

/// <summary>
/// Scalar exposed to GraphQL as "CustomDateTime"; explicit binding means it is applied only to
/// fields that name it, not to every DateTime.
/// </summary>
public class CustomDateTimeType : ScalarType<DateTime, StringValueNode>
{
    public CustomDateTimeType()
        : base("CustomDateTime", BindingBehavior.Explicit)
    {
    }

    /// <summary>
    /// Serializes a DateTime runtime value into a string formatted as ISO 8601 UTC.
    /// </summary>
    /// <param name="runtimeValue">The DateTime value to be serialized.</param>
    /// <returns>A string representing the DateTime in ISO 8601 UTC format.</returns>
    /// <exception cref="SerializationException">Thrown when the runtimeValue is not a valid DateTime.</exception>
    protected sealed override void OnCoerceOutputValue(DateTime dateTime, ResultElement resultValue)
    {
        // Converts to UTC before formatting so the trailing "Z" is truthful; seconds are kept,
        // fractions dropped, e.g. 14:05:09.750 local at UTC+2 becomes "…T12:05:09Z".
        resultValue.SetStringValue(dateTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));
    }

    /// <summary>
    /// Parses a literal string value from a GraphQL query into a <see cref="DateTime"/> object.
    /// </summary>
    /// <param name="valueSyntax">The literal value to parse, represented as a <see cref="StringValueNode"/>.</param>
    /// <returns>A <see cref="DateTime"/> instance parsed from the input string.</returns>
    /// <exception cref="SerializationException">Thrown when the input string cannot be parsed into a valid <see cref="DateTime"/> object.</exception>
    protected override DateTime OnCoerceInputLiteral(StringValueNode valueSyntax)
    {
        // RoundtripKind keeps a "Z" or offset as given, so "2020-01-01T10:00:00Z" parses as Utc; a
        // string without a zone stays Unspecified and is parsed with the current culture.
        if (DateTime.TryParse(valueSyntax.Value, null, System.Globalization.DateTimeStyles.RoundtripKind, out var result))
        {
            return result;
        }

        // The offending text is echoed back in the error so the client can see which value failed.
        throw new LeafCoercionException("Invalid DateTime format: " + valueSyntax.Value, this);
    }

    protected override DateTime OnCoerceInputValue(JsonElement inputValue, IFeatureProvider context)
        => OnCoerceInputLiteral(new StringValueNode(inputValue.GetString()));

    /// <summary>
    /// Parses a DateTime value into a StringValueNode formatted in ISO 8601 UTC string representation.
    /// </summary>
    /// <param name="runtimeValue">The DateTime value to be parsed and converted into a StringValueNode.</param>
    /// <returns>A StringValueNode representing the provided DateTime value in ISO 8601 UTC format.</returns>
    protected override StringValueNode OnValueToLiteral(DateTime runtimeValue)
    {
        // Same format as Serialize; an Unspecified kind is treated as local time by
        // ToUniversalTime.
        return new StringValueNode(runtimeValue.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));
    }

    /// <summary>
    /// Parses the result value into an <see cref="IValueNode"/>, specifically handling 
    /// the conversion for DateTime objects into formatted string representations.
    /// </summary>
    /// <param name="resultValue">The value to be parsed. Expected to be of type DateTime or null.</param>
    /// <returns>
    /// An <see cref="IValueNode"/> containing the serialized representation of the input value. 
    /// If the input is a DateTime, it returns a <see cref="StringValueNode"/> with the date formatted in ISO 8601 UTC format.
    /// Returns a <see cref="NullValueNode.Default"/> if the input is null.
    /// Throws a <see cref="SerializationException"/> for unsupported types.
    /// </returns>
    public IValueNode ParseResult(object resultValue)
    {
        // Output must match Serialize exactly, otherwise literals and results would differ for one
        // value.
        if (resultValue is DateTime dateTime)
        {
            return new StringValueNode(dateTime.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ"));
        }

        // Null is allowed here, unlike in Serialize, so nullable fields can return no date.
        if (resultValue == null)
        {
            return NullValueNode.Default;
        }

        throw new LeafCoercionException("Cannot parse result as a DateTime.", this);
    }
}
