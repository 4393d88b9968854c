using System.Collections.Generic;
using System.IO;
using Uri = System.Uri;

namespace GaldaLor.Core.Protocol;

public enum ImzaMode
{
    /// <summary>Eski akış: yerel dosyadan oku/yaz (geriye uyumluluk).</summary>
    LocalFile,

    /// <summary>Anahtarsız web akışı: api + doc + token.</summary>
    Callback
}

/// <summary>
/// imza:// protokol URI'sinin çözümlenmiş hâli.
///
/// LocalFile:   imza://sign?in=&lt;path&gt;[&amp;out=&lt;path&gt;][&amp;reason=&lt;neden&gt;][&amp;location=&lt;yer&gt;][&amp;thumbprint=&lt;parmakizi&gt;]
/// Callback:    imza://sign?api=https://sunucu.example/signing&amp;doc=&lt;id&gt;&amp;token=&lt;tek-kullanimlik&gt;
///              [&amp;reason=&lt;neden&gt;][&amp;location=&lt;yer&gt;][&amp;thumbprint=&lt;parmakizi&gt;]
/// </summary>
public sealed class ImzaRequest
{
    public ImzaMode Mode { get; init; }

    /// <summary>LocalFile modu için (in/out).</summary>
    public string? InputPath { get; init; }
    /// <summary>LocalFile modu için (in/out).</summary>
    public string? OutputPath { get; init; }

    /// <summary>Callback modu için (api kök URL + doc + token).</summary>
    public string? ApiBase { get; init; }
    public string? DocId { get; init; }
    public string? Token { get; init; }

    public string? Reason { get; init; }
    public string? Location { get; init; }
    public string? CertificateThumbprint { get; init; }

    /// <summary>null ise varsayılana bırak; false = damga atma.</summary>
    public bool? Timestamp { get; init; }

    /// <summary>visible=0 → görünmez imza (false); yoksa null (varsayılana bırak).</summary>
    public bool? Visible { get; init; }

    public static ImzaRequest Parse(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri))
            throw new System.ArgumentException("Boş imza:// adresi.");

        // new Uri throws UriFormatException for text that is not an absolute URI, before the
        // scheme is checked.
        var parsed = new System.Uri(uri);
        if (!parsed.Scheme.Equals("imza", System.StringComparison.OrdinalIgnoreCase))
            throw new System.ArgumentException("Beklenmeyen şema: " + parsed.Scheme);

        var q = ParseQuery(parsed.Query);
        var reason = q.GetValueOrDefault("reason");
        var location = q.GetValueOrDefault("location");
        var thumb = q.GetValueOrDefault("thumbprint");
        // A flag given as exactly 1, true or True becomes true, any other value such as TRUE or
        // yes becomes false, and a missing flag stays null.
        bool? ts = q.TryGetValue("tsa", out var tsRaw)
            ? tsRaw == "1" || tsRaw == "true" || tsRaw == "True"
            : null;
        bool? vis = q.TryGetValue("visible", out var visRaw)
            ? visRaw == "1" || visRaw == "true" || visRaw == "True"
            : null;

        // api wins over in: when both are given, the local path parameters are ignored.
        if (q.TryGetValue("api", out var apiRaw) && !string.IsNullOrWhiteSpace(apiRaw))
        {
            var doc = q.GetValueOrDefault("doc");
            var token = q.GetValueOrDefault("token");
            if (string.IsNullOrWhiteSpace(doc)) throw new System.ArgumentException("Callback modunda 'doc' parametresi zorunlu.");
            if (string.IsNullOrWhiteSpace(token)) throw new System.ArgumentException("Callback modunda 'token' parametresi zorunlu.");

            // Trailing slashes are removed so that /download and /upload can be appended, e.g. an
            // api ending in "/signing/" becomes "/signing".
            var apiTrim = apiRaw.TrimEnd('/');
            ImzaSecurity.EnsureApiAllowed(apiTrim);

            return new ImzaRequest
            {
                Mode = ImzaMode.Callback,
                ApiBase = apiTrim,
                DocId = doc,
                Token = token,
                Reason = reason,
                Location = location,
                CertificateThumbprint = thumb,
                Timestamp = ts,
                Visible = vis
            };
        }

        var inPath = q.GetValueOrDefault("in");
        if (string.IsNullOrWhiteSpace(inPath))
            throw new System.ArgumentException("'api' (web) veya 'in' (yerel dosya) parametrelerinden biri zorunlu.");

        // The path is made absolute against the current directory before the extension check, so
        // relative paths are accepted.
        inPath = Path.GetFullPath(inPath);
        if (!inPath.EndsWith(".pdf", System.StringComparison.OrdinalIgnoreCase))
            throw new System.ArgumentException("'in' yalnızca bir PDF dosyası olabilir: " + inPath);

        var outPath = q.GetValueOrDefault("out");
        // Without out, the signed file goes next to the input, e.g. C:\docs\a.pdf gives
        // C:\docs\a-imzali.pdf.
        if (string.IsNullOrWhiteSpace(outPath))
            outPath = DefaultOutputPath(inPath);

        // Çıktı, girdinin klasöründe kalan bir PDF olmalı; bağlantı başka bir dosyanın üzerine yazdıramaz.
        outPath = Path.GetFullPath(outPath);
        // The out file must resolve to the very same folder as in, so a subfolder or a parent
        // folder is rejected, and it must end in .pdf.
        if (Path.GetDirectoryName(outPath) != Path.GetDirectoryName(inPath) ||
            !outPath.EndsWith(".pdf", System.StringComparison.OrdinalIgnoreCase))
            throw new System.ArgumentException("'out' girdi PDF'inin klasöründe bir PDF dosyası olmalı: " + outPath);

        return new ImzaRequest
        {
            Mode = ImzaMode.LocalFile,
            InputPath = inPath,
            OutputPath = outPath,
            Reason = reason,
            Location = location,
            CertificateThumbprint = thumb,
            Timestamp = ts,
            Visible = vis
        };
    }

    private static string DefaultOutputPath(string input)
    {
        // GetDirectoryName returns null for a root path, and "." is used then.
        var dir = Path.GetDirectoryName(input) ?? ".";
        var name = Path.GetFileNameWithoutExtension(input);
        return Path.Combine(dir, name + "-imzali.pdf");
    }

    private static Dictionary<string, string> ParseQuery(string query)
    {
        var dict = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        // Uri.Query keeps its leading ?, which is removed here; an empty query gives an empty map,
        // and Parse then rejects the missing in.
        query = query.TrimStart('?');
        if (string.IsNullOrEmpty(query)) return dict;

        foreach (var pair in query.Split('&', System.StringSplitOptions.RemoveEmptyEntries))
        {
            var idx = pair.IndexOf('=');
            // A part without = becomes a key with an empty value; keys and values are
            // percent-decoded, and a repeated key keeps its last value, e.g. doc=1&doc=2 gives 2.
            if (idx < 0) dict[Uri.UnescapeDataString(pair)] = string.Empty;
            else dict[Uri.UnescapeDataString(pair[..idx])] = Uri.UnescapeDataString(pair[(idx + 1)..]);
        }
        return dict;
    }
}
