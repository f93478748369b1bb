using System;

namespace Resto.Front.Api.VtbSbpPlugin
{
  public static class UriHelper
  {

    /// <summary>
    /// Joins with one slash: "a/" and "/b" give "a/b". A null base throws ArgumentNullException.
    /// </summary>
    public static Uri CombineUri(string baseUrl, string realativePath)
    {
      if (baseUrl == null)
        throw new ArgumentNullException(nameof(baseUrl));

      var baseUri = baseUrl.TrimEnd('/');
      var relative = realativePath.TrimStart('/');
      return new Uri($"{baseUri}/{relative}");
    }
  }
}
