using System;
using System.Net.Http;
using System.Threading.Tasks;
namespace Cydalor {
 public partial class CalendarWindow {
  static async Task<T> JsonValue<T>(HttpResponseMessage response){return Client.Json.Deserialize<T>(await response.Content.ReadAsStringAsync());}
  /// <summary>After an await: true while owner is still the signed-in client.</summary>
  bool Ready(Client owner){return CurrentAccount(owner);}
  /// <summary>
  /// True when an account is signed in here (a stored token, not the preview calendar) and its
  /// sign-in has not expired: the start-up reminder and planner checks run only for its entries.
  /// </summary>
  Task<bool> EnsureIdentity(bool quiet){return Task.FromResult(!preview&&CurrentAccount(client)&&!loginExpired);}
 }
}
