/*
 * Joins a base URL and a relative path with exactly one slash between them; a null base throws
 * ArgumentNullException.
 */
using System;

namespace Resto.Front.Api.VtbSbpPlugin
{
  public static class UriHelper
  {

    public static Uri CombineUri(string baseUrl, string relativePath)
    {
      if (baseUrl == null)
        throw new ArgumentNullException(nameof(baseUrl));

      var baseUri = baseUrl.TrimEnd('/');
      var relative = relativePath.TrimStart('/');
      return new Uri($"{baseUri}/{relative}");
    }
  }
}
