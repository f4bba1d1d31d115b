using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using DortaRa.I18N;
using DortaRa.RxEx;
using DortaRa.RxEx.JsonNet;
using DortaRa.StdEx;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DortaRa.Tests
{
	/// <summary>
	/// Adds nothing to RcObject, so counts can be watched; a new one starts at 1.
	/// </summary>
	class Counted : RcObject { }

	public class RxPropTests
	{
		[Fact]
		public void SubscribersGetTheCurrentValueThenEachChange()
		{
			var prop = new RxProp<int>(1);
			var seen = new List<int>();
			prop.Subscribe(seen.Add);
			prop.Value = 2;
			prop.Value = 2;
			prop.ReEmit();
			// Subscribing sends the current 1; setting 2 twice sends it once; ReEmit sends it
			// again.
			Assert.Equal(new[] { 1, 2, 2 }, seen);
		}

		[Fact]
		public void AHandlerAnswerOtherThanWillChangeStopsTheChange()
		{
			// Values above 5 are blocked: the value stays 1 and subscribers see nothing.
			var prop = new RxProp<int>(1, (s, o, n, p) => n > 5 ? PropChange.BlockChange : PropChange.WillChange);
			var seen = new List<int>();
			prop.Subscribe(seen.Add);
			prop.Value = 9;
			Assert.Equal(1, prop.Value);
			prop.Value = 3;
			Assert.Equal(new[] { 1, 3 }, seen);
		}

		[Fact]
		public void RcObjectValuesAreRetainedAndReleasedAndCompletionEndsIt()
		{
			var (a, b) = (new Counted(), new Counted());
			var prop = new RxProp<Counted>();
			prop.Value = a;
			// The property retains a: 1 from creation plus 1.
			Assert.Equal(2, a.RcValue);
			prop.Value = b;
			// Replacing releases a back to 1 and retains b to 2.
			Assert.Equal((1, 2), (a.RcValue, b.RcValue));
			var completed = false;
			prop.Subscribe(_ => { }, () => completed = true);
			prop.OnCompleted();
			Assert.True(completed);
			// Completion releases the held value, after which reading it throws.
			Assert.Equal(1, b.RcValue);
			Assert.Throws<ObjectDisposedException>(() => prop.Value);
			// A value passed to the constructor is retained too, so completing releases it back to
			// 1.
			new RxProp<Counted>(b).OnCompleted();
			Assert.Equal(1, b.RcValue);
		}

		[Fact]
		public void IRxPropReadsAndWritesUntyped()
		{
			IRxProp prop = new RxProp<string>("a");
			Assert.Equal(typeof(string), prop.ValueType);
			prop.ValueObject = "b";
			Assert.Equal("b", ((RxProp<string>)prop).Value);
			Assert.False(((RxProp<string>)prop).IsValueEqualsDefault);
		}

		[Fact]
		public void ToPropertyAndSelectFollowTheSource()
		{
			var source = new RxProp<int>(1);
			var run = new List<int>();
			// The first argument runs on each value, including the current one at subscription.
			var mapped = source.Select(run.Add, i => i * 10);
			source.Value = 2;
			Assert.Equal(new[] { 1, 2 }, run);
			Assert.Equal(20, mapped.Value);
			Assert.Equal(3, source.Select(i => i + 1).ToProperty().Value);
		}
	}

	public class RxListTests
	{
		[Fact]
		public void EachMutationSendsOneChangeAndOneCollectionChanged()
		{
			var list = new RxList<string>(new[] { "a" });
			var changes = new List<ListAction>();
			var events = new List<NotifyCollectionChangedAction>();
			list.Subscribe(c => changes.Add(c.Action));
			list.CollectionChanged += (o, e) => events.Add(e.Action);
			list.Add("b");
			list.Insert(0, "c");
			list.Remove("a");
			list[0] = "d";
			list.Move(0, 1);
			list.Clear();
			// The first Reset is the snapshot a new subscriber gets; CollectionChanged has no such
			// entry, so it holds six actions against seven.
			Assert.Equal(new[] { ListAction.Reset, ListAction.Add, ListAction.Add, ListAction.Remove, ListAction.Replace, ListAction.Move, ListAction.Reset }, changes);
			Assert.Equal(new[] { NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Add, NotifyCollectionChangedAction.Remove,
				NotifyCollectionChangedAction.Replace, NotifyCollectionChangedAction.Move, NotifyCollectionChangedAction.Reset }, events);
		}

		[Fact]
		public void PerformMirrorsAnotherList()
		{
			var source = new RxList<int>(new[] { 1, 2, 3 });
			var mirror = new RxList<int>();
			var mapped = new RxList<string>();
			source.Subscribe(mirror.Perform);
			source.Subscribe(c => mapped.Perform(c, i => i.ToString(), i => i.ToString()));
			source.AddRange(new[] { 4, 5 });
			source.MoveRange(0, 3, 2);
			source.ReplaceRange(1, new[] { 8, 9 });
			source.RemoveAt(0);
			source.InsertRange(1, new[] { 7 });
			// At the last index, two items overwrite one and append one.
			source.ReplaceRange(source.Count - 1, new[] { 1, 2 });
			Assert.Equal(source.E, mirror.E);
			Assert.Equal(source.E.Select(i => i.ToString()), mapped.E);
			source.ReplaceAll(new[] { 6 });
			Assert.Equal(new[] { 6 }, mirror.E);
			Assert.Equal(6, source.Pop());
			Assert.Empty(source);
		}

		[Fact]
		public void ANewSubscriberGetsASnapshot()
		{
			var list = new RxList<int>(new[] { 1, 2 });
			int[] snapshot = null!;
			// The snapshot's items arrive as NewItems of the first change.
			list.Subscribe(c => snapshot = c.NewItems.List.ToArray());
			Assert.Equal(new[] { 1, 2 }, snapshot);
		}

		[Fact]
		public void RcObjectItemsAreRetainedAndReleased()
		{
			var item = new Counted();
			var list = new RxList<Counted> { item };
			Assert.Equal(2, item.RcValue);
			list.Remove(item);
			Assert.Equal(1, item.RcValue);
		}

		[Fact]
		public void ASetKeepsNoDuplicatesAndReplacesAllInOneReset()
		{
			// The repeated 1 is dropped.
			var set = new RxSet<int> { 1, 1, 2 };
			// Inserting a value already present changes nothing, and neither does writing 2 over
			// the 1.
			set.Insert(0, 2);
			set[0] = 2;
			Assert.Equal(new[] { 1, 2 }, set.E);
			var changes = new List<ListAction>();
			set.Subscribe(c => changes.Add(c.Action));
			set.ReplaceAll(new[] { 2, 3, 2 });
			Assert.Equal(new[] { 2, 3 }, set.E);
			// The snapshot Reset, then one Reset for the whole replacement with its duplicate
			// removed.
			Assert.Equal(new[] { ListAction.Reset, ListAction.Reset }, changes);
		}
	}

	public class RcObjectTests
	{
		[Fact]
		public void ReachingZeroFiresRcOnceAndEndsTheObject()
		{
			// Retained makes 2; two releases reach 0.
			var o = new Counted().Retained();
			var fired = 0;
			o.Rc.Subscribe(_ => fired++);
			o.Release();
			o.Release();
			// Rc fires once, at zero.
			Assert.Equal(1, fired);
			Assert.Throws<ObjectDisposedException>(() => o.Retain());
		}

		[Fact]
		public void AnotherThreadThrows()
		{
			var o = new Counted();
			Exception? thrown = null;
			var thread = new Thread(() => { try { o.Retain(); } catch (Exception e) { thrown = e; } });
			thread.Start();
			thread.Join();
			// An RcObject may only be touched on the thread that made it.
			Assert.Contains("not thread safe", thrown?.Message);
		}

		class Queue : SynchronizationContext
		{
			public readonly List<(SendOrPostCallback, object?)> Posted = new();
			public override void Post(SendOrPostCallback d, object? state) => Posted.Add((d, state));
		}

		[Fact]
		public void ReleaseLaterReleasesInOneBatchOnTheContext()
		{
			var saved = SynchronizationContext.Current;
			var queue = new Queue();
			SynchronizationContext.SetSynchronizationContext(queue);
			try
			{
				var (a, b) = (new Counted(), new Counted());
				a.ReleaseLater();
				b.ReleaseLater();
				// Counts stay at 1 until the posted batch runs.
				Assert.Equal((1, 1), (a.RcValue, b.RcValue));
				// Both releases share one Post.
				Assert.Single(queue.Posted);
				queue.Posted[0].Item1(queue.Posted[0].Item2);
				Assert.Equal((0, 0), (a.RcValue, b.RcValue));
			}
			finally { SynchronizationContext.SetSynchronizationContext(saved); }
		}

		[Fact]
		public void SelectManyNullSafeTurnsANullInnerSequenceIntoOneNull()
		{
			var items = new[] { "a", "b" }.ToObservable().SelectManyNullSafe(s => s == "a" ? null! : Observable.Return(s)).ToList().Wait();
			Assert.Equal(new[] { null, "b" }, items);
		}
	}

	public class LangDictTests
	{
		[Fact]
		public void GetFormatsAndAMissingKeyGivesTheKey()
		{
			var lang = new LangDict("en", new Dictionary<string, string> { ["hi"] = "Hi {0}, {1}" });
			Assert.Equal("Hi a, b", lang.Get("hi", "a", "b"));
			Assert.Equal("nope", lang["nope"]);
		}

		[Fact]
		public void ResetAndAddNotify()
		{
			var lang = new LangDict();
			var notified = 0;
			lang.Subscribe(_ => notified++);
			lang.Reset("fr", new Dictionary<string, string> { ["a"] = "b" });
			lang.Add(new Dictionary<string, string>());
			// Reset and Add each notify once, even an empty Add; subscribing sends nothing.
			Assert.Equal(2, notified);
			Assert.Equal("fr", lang.Code.Value);
		}

		/// <summary>
		/// Shared is declared by both KeysA and KeysB, making it conflicting; OnlyA is missing from
		/// the dictionary, and Unused is redundant.
		/// </summary>
		[LangDict.Keys] enum KeysA { Shared, OnlyA }
		[LangDict.Keys] class KeysB { static readonly string shared = "Shared"; }

		[Fact]
		public void ValidateReportsMissingRedundantAndConflictingKeys()
		{
			var lang = new LangDict("en", new Dictionary<string, string> { ["Shared"] = "s", ["Unused"] = "u" });
			var saved = Console.Error;
			var err = new StringWriter();
			Console.SetError(err);
			// Validate reports on Console.Error, restored in finally so later tests are not
			// affected.
			try { lang.Validate(); } finally { Console.SetError(saved); }
			var text = err.ToString();
			Assert.Contains("conflicting keys:\n  \"Shared\"", text);
			Assert.Matches("missing keys:[^\\n]*\\n[^\\n]*KeysA:\\n    \"OnlyA\"", text);
			Assert.Contains("redundant keys:\n  \"Unused\"", text);
		}

		[Fact]
		public void LoadPicksTheFileForTheCulture()
		{
			// en-GB matches "EN" by language, ignoring case; de-DE matches neither.
			var langs = CultureInfo.GetCultureInfo("en-GB").GetSupportedLangs(new[] { "fr", "EN" });
			Assert.Equal("en", Assert.Single(langs).Item2.Name);
			Assert.Empty(CultureInfo.GetCultureInfo("de-DE").GetSupportedLangs(new[] { "fr", "en" }));
			var lang = LangDict.Load(langs);
			Assert.Same(LangDict.Shared, lang);
			Assert.Equal("Hotkey: X", lang.Get("hotkeyTips", "X"));
		}
	}

	public class StdExTests
	{
		[Fact]
		public void FixedQueueKeepsTheLastItems()
		{
			var q = new FixedQueue<int>(3);
			foreach (var i in new[] { 1, 2, 3, 4 }) q.Enqueue(i);
			// Capacity 3 drops the oldest item.
			Assert.Equal(new[] { 2, 3, 4 }, q);
			Assert.True(q.EndsWith(new[] { 3, 4 }));
			Assert.False(q.EndsWith(new[] { 2, 4 }));
			// A sequence longer than the queue never matches.
			Assert.False(q.EndsWith(new[] { 1, 2, 3, 4 }));
		}

		[Fact]
		public void APooledListDisposedTwiceGoesBackOnce()
		{
			var pool = new ListPool<int>();
			var a = pool.RentCopy(7, 2);
			a.Dispose();
			a.Dispose();
			var (b, c) = (pool.Rent(), pool.Rent());
			b.Add(1);
			Assert.Empty(c.List);
			// A second Dispose did not return the list again, so two rents get different lists.
			Assert.NotSame(b.List, c.List);
		}

		[Fact]
		public void ReplaceRangeWritesOverAndAppends()
		{
			var list = new List<int> { 1, 2, 3 };
			PooledList<int> replaced = null!;
			// Index 1 with three items overwrites 2 and 3 and appends 10; the overwritten items go
			// to replaced.
			list.ReplaceRange(1, new[] { 8, 9, 10 }, ref replaced);
			Assert.Equal(new[] { 1, 8, 9, 10 }, list);
			Assert.Equal(new[] { 2, 3 }, replaced.List);
			Assert.Equal("Dictionary<String, List<Int32>>", typeof(Dictionary<string, List<int>>).GetFriendlyName());
		}
	}

	public class JsonNetTests
	{
		public class Settings
		{
			public RxProp<float> Gain { get; } = new RxProp<float>();
			public RxList<string> Apps { get; } = new RxList<string>();
		}

		[Fact]
		public void RxPropAndRxListAreWrittenAsValuesAndReadBack()
		{
			var serializer = new JsonSerializer { Converters = { new RxPropConverter(), new RxListConverter() } };
			var settings = new Settings();
			settings.Gain.Value = 0.5f;
			settings.Apps.Add("x");
			var text = new StringWriter();
			serializer.Serialize(text, settings);
			// RxProp is written as its bare value and RxList as an array.
			Assert.Equal("{\"Gain\":0.5,\"Apps\":[\"x\"]}", text.ToString());
			var back = serializer.Deserialize<Settings>(new JsonTextReader(new StringReader(text.ToString())))!;
			// The properties have no setters, so reading back must fill the existing instances.
			Assert.Equal(0.5f, back.Gain.Value);
			Assert.Equal(new[] { "x" }, back.Apps.E);
		}
	}
}
