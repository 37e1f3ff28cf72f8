using GClient.Networking;

namespace GClient.Session;

/// <summary>
/// Buffers incoming private messages per sender until they are drained as JSON.
/// </summary>
public sealed class PmInbox
{
	/// <summary>
	/// Oldest messages are dropped once a sender holds more than this many, so the 201st message
	/// from one sender pushes out the first.
	/// </summary>
	public const int MaxPerSender = 200;

	private sealed record Message(string Text, long At, bool System);
	private sealed class Thread
	{
		public required GClient.Networking.PmSender Sender;
		public readonly Queue<Message> Unread = new();
	}

	/// <summary>
	/// Account keys compare case-insensitively, so "Bob" and "bob" share one thread; _order uses
	/// the same rule when removing.
	/// </summary>
	private readonly Dictionary<string, Thread> _threads = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Keeps first-contact order for PendingJson, because dictionary enumeration order is not
	/// relied on.
	/// </summary>
	private readonly List<string> _order = new();

	/// <summary>Records one message, creating the sender's thread on first contact.</summary>
	public void Add(PmSender sender, string text)
	{
		if (!_threads.TryGetValue(sender.Account, out var thread))
		{
			thread = new Thread { Sender = sender };
			_threads[sender.Account] = thread;
			_order.Add(sender.Account);
		}
		// Replaced on every message so the sender's latest server and system flag are what
		// PendingJson reports.
		thread.Sender = sender;
		thread.Unread.Enqueue(new Message(text, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), sender.System));
		while (thread.Unread.Count > MaxPerSender)
			thread.Unread.Dequeue();
	}

	/// <summary>
	/// Drains one thread as a JSON array of <c>{ text, at, system }</c> and forgets it. An
	/// empty array means nothing was waiting.
	/// </summary>
	public string OpenJson(string account)
	{
		// Removing the thread is the drain, so a second call for the same account returns "[]"
		// until a new message arrives.
		if (!_threads.Remove(account, out var thread))
			return "[]";
		// Matched case-insensitively so the _order entry goes even when the caller's casing
		// differs from the stored one.
		_order.RemoveAll(a => string.Equals(a, account, StringComparison.OrdinalIgnoreCase));
		var list = new List<object>(thread.Unread.Count);
		foreach (var m in thread.Unread)
			list.Add(new { text = m.Text, at = m.At, system = m.System });
		return System.Text.Json.JsonSerializer.Serialize(list);
	}

	/// <summary>
	/// Every thread with unread messages, oldest-arriving first, as a JSON array of
	/// <c>{ account, server, system, count }</c>. Threads are cleared by opening them
	/// (see <see cref="OpenJson"/>).
	/// </summary>
	public string PendingJson()
	{
		var list = new List<object>(_order.Count);
		foreach (var account in _order)
		{
			// Safe indexing only while _order and _threads hold the same accounts, which Add,
			// OpenJson and Clear keep in step.
			var t = _threads[account];
			list.Add(new { account = t.Sender.Account, server = t.Sender.Server, system = t.Sender.System, count = t.Unread.Count });
		}
		return System.Text.Json.JsonSerializer.Serialize(list);
	}

	/// <summary>Drops every buffered thread.</summary>
	public void Clear()
	{
		_threads.Clear();
		_order.Clear();
	}

	public static object SenderJson(PmSender sender) => new
	{
		account = sender.Account,
		server = sender.Server,
		system = sender.System,
	};
}
