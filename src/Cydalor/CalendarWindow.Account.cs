using System;
using System.Net.Http;
using System.Threading.Tasks;
namespace Cydalor {
 public partial class CalendarWindow {
  static async Task<T> JsonValue<T>(HttpResponseMessage response){return Client.Json.Deserialize<T>(await response.Content.ReadAsStringAsync());}
  /// <summary>After an await: true while owner is still the signed-in client.</summary>
  bool Ready(Client owner){return CurrentAccount(owner);}
  async Task<bool> EnsureIdentity(bool quiet){throw new NotImplementedException("area B");}
 }
}
