/*
 * Starts the host's initialization engine in this process over a fresh temporary data folder for
 * each test, then checks through the service locator how stored overrides reach the options
 * singletons: applied at start-up, patched when another server raises the options event, served
 * from cache until a write, and left out when a row no longer fits its class. It also checks which
 * options classes the resolver lists. Tests run one at a time because ServiceLocator.Current and
 * the DataDirectory setting are shared by the whole app domain.
 */
using System;
using System.IO;
using System.Linq;
using EPiServer.Data.Dynamic;
using EPiServer.Events.Clients;
using EPiServer.Framework.Cache;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.TypeScanner;
using EPiServer.Labs.ConfigurationManager;
using EPiServer.ServiceLocation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Its Namespace is null, and the engine scans it with the other types of this assembly, because
/// the assembly references the host.
/// </summary>
public class TypeInTheGlobalNamespace
{
}

namespace Tests
{
	[Options]
	public class MailOptions
	{
		public string Sender { get; set; } = "site@example.com";
		public int Retries { get; set; } = 3;
	}

	[Options]
	public class SearchOptions
	{
		public int PageSize { get; set; } = 10;
	}

	/// <summary>
	/// Not public, and the resolver test expects it to be left out.
	/// </summary>
	[Options]
	class HiddenOptions
	{
	}

	/// <summary>
	/// Each test starts the host anew over an empty data folder, as the program does at start-up.
	/// </summary>
	public class EngineTests
	{
		/// <summary>
		/// The assembly-qualified name is the key for saving, loading, enabling and raising events
		/// for this class.
		/// </summary>
		private static readonly string Mail = typeof(MailOptions).AssemblyQualifiedName;
		/// <summary>
		/// The tests both subscribe to and raise this id as the options event.
		/// </summary>
		private static readonly Guid EventId = new Guid("888B5C89-9B0F-4E67-A3B0-6E660AB9A60F");

		public EngineTests()
		{
			// The data store factory reads this setting on every call, so each test gets empty
			// stores.
			AppDomain.CurrentDomain.SetData("DataDirectory", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
		}

		private static T Get<T>() => ServiceLocator.Current.GetInstance<T>();

		[Fact]
		public void StartUpAppliesTheActiveOverrideOfAnEarlierRunAndLeavesADisabledOneOut()
		{
			// Writes rows before any initialization, as an earlier run would have; the rows
			// persist in the JSON files under the data folder.
			var earlierRun = new SavedOptionsRepository(new DynamicDataStoreFactory());
			earlierRun.Save(Mail, new MailOptions { Sender = "admin@example.com", Retries = 5 }, "admin");
			earlierRun.Save(typeof(SearchOptions).AssemblyQualifiedName, new SearchOptions { PageSize = 50 }, "admin");
			// Disabled, so SearchOptions keeps its default page size of 10 after start-up.
			earlierRun.SetEnabled(typeof(SearchOptions).AssemblyQualifiedName, false);

			new InitializationEngine().Initialize();

			Assert.Equal("admin@example.com", Get<MailOptions>().Sender);
			Assert.Equal(5, Get<MailOptions>().Retries);
			Assert.Equal(10, Get<SearchOptions>().PageSize);
		}

		[Fact]
		public void AnEventFromAnotherServerPatchesTheLiveInstanceAndItsOwnIsSkipped()
		{
			new InitializationEngine().Initialize();
			var repository = Get<ISavedOptionsRepository>();
			var live = Get<MailOptions>();
			var fromAnotherServer = RaiserIdOfAnotherServer();
			var optionsEvent = Get<IEventRegistry>().Get(EventId);
			repository.Save(Mail, new MailOptions { Sender = "other@example.com", Retries = 1 }, "admin");

			// Raised from this server, so the live instance still has its default of 3 retries.
			RemoteEvents.RaiseEvent(Mail);
			Assert.Equal(3, live.Retries);

			// The same event raised under another server's raiser id patches the live instance to
			// 1 retry.
			optionsEvent.Raise(fromAnotherServer, new UpdatedOptions { AssemblyQualifiedName = Mail });
			Assert.Equal(1, live.Retries);

			repository.SetEnabled(Mail, false);
			// With the row disabled, the event restores every default on the same instance.
			optionsEvent.Raise(fromAnotherServer, new UpdatedOptions { AssemblyQualifiedName = Mail });
			Assert.Equal(3, live.Retries);
			Assert.Equal("site@example.com", live.Sender);

			// An unknown type name must not throw.
			optionsEvent.Raise(fromAnotherServer, new UpdatedOptions { AssemblyQualifiedName = "No.Such.Options, Nowhere" });
		}

		/// <summary>
		/// Runs a second initialization in a separate app domain so that its raise carries a
		/// different raiser id. The id comes back through the domain's data, because the handler
		/// runs inside that domain.
		/// </summary>
		private static Guid RaiserIdOfAnotherServer()
		{
			var otherServer = AppDomain.CreateDomain("other server", null, AppDomain.CurrentDomain.SetupInformation);
			otherServer.DoCallBack(RaiseFromThisServer);
			var raiserId = (Guid)otherServer.GetData("raiser");
			AppDomain.Unload(otherServer);
			return raiserId;
		}

		private static void RaiseFromThisServer()
		{
			// The new domain does not see this domain's SetData, so it needs a data folder of its
			// own.
			AppDomain.CurrentDomain.SetData("DataDirectory", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()));
			new InitializationEngine().Initialize();
			Get<IEventRegistry>().Get(EventId).Raised += (sender, e) => AppDomain.CurrentDomain.SetData("raiser", e.RaiserId);
			RemoteEvents.RaiseEvent(Mail);
		}

		[Fact]
		public void TheCachedRepositoryServesAFoundRowUntilAWriteEvictsIt()
		{
			new InitializationEngine().Initialize();
			var cached = Get<ISavedOptionsRepository>();
			Assert.IsType<CachedRepository>(cached);
			cached.Save(Mail, new MailOptions(), "admin");
			Assert.True(cached.Load(Mail).Active);

			// Writes through the uncached repository, so the cached row still reads as active.
			Get<SavedOptionsRepository>().SetEnabled(Mail, false);
			Assert.True(cached.Load(Mail).Active);

			// A write through the cached repository evicts the entry, so the next Load sees the
			// change.
			cached.SetEnabled(Mail, false);
			Assert.False(cached.Load(Mail).Active);

			cached.Delete(Mail);
			Assert.Null(cached.Load(Mail));
			Assert.Empty(cached.LoadAll());
		}

		[Fact]
		public void ARowThatNoLongerFitsItsClassReadsBackInvalid()
		{
			// The store has to be created here, because GetStore gives null until it exists. The
			// stored text leaves out Retries, so it no longer fits MailOptions.
			new DynamicDataStoreFactory().CreateStore(typeof(OptionsDDS)).Save(new OptionsDDS { OptionsClassName = Mail, SerializedOptions = "{ \"Sender\": \"a@example.com\" }" });
			new InitializationEngine().Initialize();

			var row = Get<ISavedOptionsRepository>().LoadAll().Single();

			Assert.False(row.IsValid);
			Assert.Null(row.Options);
			// The invalid row is not applied at start-up, and the event below leaves the defaults
			// in place as well.
			Assert.Equal("site@example.com", Get<MailOptions>().Sender);
			Get<IEventRegistry>().Get(EventId).Raise(Guid.NewGuid(), new UpdatedOptions { AssemblyQualifiedName = Mail });
			Assert.Equal(3, Get<MailOptions>().Retries);
		}

		[Fact]
		public void TheResolverLeavesOutHiddenInternalAndPlatformOptions()
		{
			new InitializationEngine().Initialize();

			var types = new OptionsResolver(Get<ITypeScannerLookup>(), Get<ISynchronizedObjectInstanceCache>()).GetOptions().ToList();

			Assert.Contains(typeof(MailOptions), types);
			Assert.DoesNotContain(typeof(HiddenOptions), types);
			// Resolver filters: a class in a namespace ending in Internal, and the host's own
			// LocalizationOptions, are both expected to be left out.
			Assert.DoesNotContain(typeof(Internal.InternalOptions), types);
			Assert.DoesNotContain(typeof(EPiServer.Framework.Localization.LocalizationOptions), types);
		}
	}
}

namespace Tests.Internal
{
	[Options]
	public class InternalOptions
	{
	}
}
