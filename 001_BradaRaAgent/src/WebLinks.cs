namespace BradaRa.Agent;

/// <summary>Links http/https que o desktop abre no navegador padrão.</summary>
public static class WebLinks
{
    /// <summary>URL absoluta com esquema http ou https.</summary>
    public static bool IsWebLink(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp);

    /// <summary>Links web usados como navegação segura (somente HTTPS).</summary>
    public static bool IsSecureWebLink(string url) =>
        IsWebLink(url) && Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        uri.Scheme == Uri.UriSchemeHttps;
}
