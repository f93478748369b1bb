/*
 * OAuth token reply; expires_in is in seconds and sets the cache expiry in SBP.
 */
namespace Resto.Front.Api.VtbSbpPlugin
{
  public class TokenResponse
  {
    public string access_token { get; set; }
    public int expires_in { get; set; }
  }
}
