namespace App.Core.Extensions;

public static class StringExtensions
{
    /// <summary>
    /// Upper-cases the input so "get" and "GET" give the same HttpMethod.
    /// </summary>
    public static HttpMethod ToHttpMethod(this string method) => new(method.ToUpperInvariant());
}
