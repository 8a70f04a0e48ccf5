using System;
using System.Net.Http;
using System.Threading.Tasks;
namespace Cydalor {
 public partial class CalendarWindow {
  static Task<T> JsonValue<T>(HttpResponseMessage response){throw new NotImplementedException("area B");}
  /// <summary>After an await: true while owner is still the signed-in client.</summary>
  bool Ready(Client owner){throw new NotImplementedException("area B");}
  async Task<bool> EnsureIdentity(bool quiet){throw new NotImplementedException("area B");}
 }
}
