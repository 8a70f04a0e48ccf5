using System;
using System.Net.Http;
using System.Threading.Tasks;
namespace Cydalor {
 public partial class CalendarWindow {
  /// <summary>The reply as T; a reply other than 2xx throws with the server's message, as Client.Call does.</summary>
  static async Task<T> JsonValue<T>(HttpResponseMessage response){return Client.Json.Deserialize<T>(await Client.TextOf(response));}
  /// <summary>After an await: true while owner is still the signed-in client.</summary>
  bool Ready(Client owner){return CurrentAccount(owner);}
  /// <summary>
  /// True when an account is signed in here (a stored token, not the preview calendar) and its
  /// sign-in has not expired: the start-up reminder and planner checks run only for its entries.
  /// </summary>
  Task<bool> EnsureIdentity(bool quiet){return Task.FromResult(!preview&&CurrentAccount(client)&&!loginExpired);}
 }
}
