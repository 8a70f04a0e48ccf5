/*
 * STAND-IN store of the calendar account server: everything lives in memory for one run.
 * Lock the Store object around every read and write.
 */
using System.Text.Json.Serialization;

namespace CalendarServer
{
    public class Store
    {
        public readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        public readonly Dictionary<string, string> tokens = new Dictionary<string, string>();
        /// <summary>Every token issued, in order, with its account and time (the account's sign-in records).</summary>
        public readonly List<SignIn> signIns = new List<SignIn>();
        /// <summary>Issues a new token for the account.</summary>
        public string Issue(Account account) { var token = Guid.NewGuid().ToString("N"); tokens[token] = account.name; signIns.Add(new SignIn { account = account.name, token = token, time = DateTime.Now }); return token; }
    }

    public class Account
    {
        public string name, password;
        public List<Item> entries = new List<Item>();
        public List<TrashItem> trash = new List<TrashItem>();
        public long revision = 1, nextId = 1, nextTrashId = 1, quota = 10 * 1024 * 1024;
        public Term term;
        /// <summary>Replies already given under a request key, so a resent request changes nothing.</summary>
        public Dictionary<string, object> requestKeys = new Dictionary<string, object>();
        public List<UndoRecord> undo = new List<UndoRecord>();
        public List<TemplateRecord> templates = new List<TemplateRecord>();
        public WorkHours workHours = new WorkHours();

        /// <summary>Stores item itself (not a copy) with a new id, rev 1 and version 1, and bumps the revision.</summary>
        public Item Add(Item item) { item.id = nextId++; item.rev = 1; item.version = 1; entries.Add(item); revision++; return item; }
        /// <summary>Marks a stored entry as changed.</summary>
        public void Touch(Item item) { item.rev++; item.version++; revision++; }
        public Item Find(long id) => entries.FirstOrDefault(x => x.id == id);
        /// <summary>Moves an entry to the trash: kept 30 days, at most 500 items.</summary>
        public TrashItem Remove(Item item)
        {
            entries.Remove(item); revision++;
            var removed = new TrashItem { trashId = nextTrashId++, item = item, deleted = DateTime.UtcNow };
            trash.Insert(0, removed);
            trash.RemoveAll(x => x.deleted < DateTime.UtcNow.AddDays(-30));
            if (trash.Count > 500) trash.RemoveRange(500, trash.Count - 500);
            return removed;
        }
        /// <summary>Bytes the entries take as JSON, reported as used.</summary>
        public long Used() => System.Text.Json.JsonSerializer.Serialize(entries, Endpoints.Json).Length;
        /// <summary>The stored entries that overlap item's time on its date (never item itself).</summary>
        public IEnumerable<Item> Overlaps(Item item) => string.IsNullOrEmpty(item.start) ? Enumerable.Empty<Item>() :
            entries.Where(x => x.id != item.id && x.date == item.date && !string.IsNullOrEmpty(x.start)
                && string.CompareOrdinal(x.start, Item.EndOf(item)) < 0 && string.CompareOrdinal(item.start, Item.EndOf(x)) < 0);
    }

    /// <summary>One entry, with the fields the program reads.</summary>
    public class Item
    {
        public long id { get; set; } public long rev { get; set; } public int version { get; set; }
        public string date { get; set; } = ""; public string title { get; set; } = ""; public string start { get; set; } = ""; public string end { get; set; } = "";
        public string endDate { get; set; } public string notes { get; set; } = ""; public string color { get; set; } public bool done { get; set; }
        public int reminder { get; set; } public int weeks { get; set; } = 1; public string series { get; set; } public int seriesIndex { get; set; } public int position { get; set; }
        public string priority { get; set; } public bool isCourse { get; set; } public string meetingUrl { get; set; } public string meetingNumber { get; set; }
        public string section { get; set; } public int weekNo { get; set; }
        /// <summary>The end used for overlaps: the end, or a start without one counts as 30 minutes.</summary>
        public static string EndOf(Item x) => !string.IsNullOrEmpty(x.end) ? x.end : TimeSpan.Parse(x.start).Add(TimeSpan.FromMinutes(30)).ToString(@"hh\:mm");
        public Item Copy() => (Item)MemberwiseClone();
    }

    public class SignIn { public string account, token; public DateTime time; }
    public class TrashItem { public long trashId; public Item item; public DateTime deleted; }
    public class Term { public string start { get; set; } public int weeks { get; set; } }
    /// <summary>One undoable change: undoing puts back the times and dates of the `before` copies (by id) and removes the `added` ids.</summary>
    public class UndoRecord { public long id { get; set; } public string serial { get; set; } public string label { get; set; } [JsonIgnore] public List<Item> before = new List<Item>(); [JsonIgnore] public List<long> added = new List<long>(); }
    public class TemplateRecord { public long id { get; set; } public string name { get; set; } public string title { get; set; } public string notes { get; set; } public int duration { get; set; } public int reminder { get; set; } }
    public class WorkHours { public string days { get; set; } = "12345"; public string hours { get; set; } = "09:00-12:00,14:00-18:00"; public int buffer { get; set; } = 10; }
}
