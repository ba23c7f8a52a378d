using System.Text;

namespace App.Model.Response;

public class ProxyResponse
{
    public string? LocalHost { get; set; }
    public string? RemoteHost { get; set; }
    public byte[]? Content { get; set; }
    public int StatusCode { get; set; } = 200;
    public bool IsFile { get; set; }
    /// <summary>
    /// Header names are case-insensitive, and adding a name again replaces its earlier values.
    /// </summary>
    public Dictionary<string, string[]> Headers { get; } = new(StringComparer.OrdinalIgnoreCase);

    public ProxyResponse()
    {
    }

    public ProxyResponse(byte[]? content, Dictionary<string, string[]>? headers = null, int statusCode = 200)
    {
        Content = content;
        StatusCode = statusCode;
        foreach (var header in headers ?? [])
        {
            AddHeader(header.Key, header.Value);
        }
    }

    public ProxyResponse AddHeader(string name, params string[] values)
    {
        Headers[name] = values;
        return this;
    }

    public ProxyResponse AddHeader(string header)
    {
        var separatorIndex = header.IndexOf(':');
        // Splits at the first colon, so "X-A: b:c" gives the name "X-A" and the value "b:c". The
        // input must contain a colon.
        return AddHeader(header[..separatorIndex].Trim(), header[(separatorIndex + 1)..].Trim());
    }

    /// <summary>
    /// Takes the content, status and IsFile from other and overlays its headers. Headers only
    /// present here are kept.
    /// </summary>
    public ProxyResponse Merge(ProxyResponse other)
    {
        Content = other.Content;
        StatusCode = other.StatusCode;
        IsFile = other.IsFile;
        foreach (var header in other.Headers)
        {
            AddHeader(header.Key, header.Value);
        }

        return this;
    }

    public string GetContent() => Content == null ? string.Empty : Encoding.UTF8.GetString(Content);

    public void SetContent(string content) => Content = Encoding.UTF8.GetBytes(content);
}
