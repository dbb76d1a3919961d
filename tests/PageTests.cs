/*
 * Copies the example's built site without App_Data, starts Example.exe under mono as a separate
 * process, and drives the admin page as a browser would, reading every result back from the HTML
 * with regular expressions. _page always holds the last response, and Post builds the next request
 * from it, so each step depends on the page that the step before returned. Each test runs against
 * its own host, which Dispose kills.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
	/// <summary>
	/// Each test starts the example host on a copy of its site with no stored data, and drives the
	/// admin page over loopback as a browser would: a GET, then postbacks with the form's fields.
	/// </summary>
	public class PageTests : IDisposable
	{
		/// <summary>
		/// This full name is the option value in the type list.
		/// </summary>
		private const string SiteOptions = "Example.SiteOptions, Example, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null";
		/// <summary>
		/// Sets all three properties; text that leaves one out is rejected on save.
		/// </summary>
		private const string Override = "{ \"Greeting\": \"Hello\", \"PageSize\": 5, \"ShowBanner\": false }";
		private readonly Process _host;
		private readonly string _url;
		private readonly string _site;
		private string _page;

		public PageTests()
		{
			// The example's built site, found four folders up from the test output folder.
			var built = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../example/bin/site"));
			var site = _site = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			// Leaving out App_Data means the host starts with no stored overrides. The host then
			// writes its data files inside this copy, where the last test looks for them.
			foreach (var file in Directory.GetFiles(built, "*", SearchOption.AllDirectories).Where(f => !f.Contains("App_Data")))
			{
				Directory.CreateDirectory(Path.GetDirectoryName(file.Replace(built, site)));
				File.Copy(file, file.Replace(built, site));
			}

			// Binding port 0 lets the system pick a free loopback port, which is released again so
			// the host can bind it.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			_host = Process.Start(new ProcessStartInfo("mono", "\"" + site + "/bin/Example.exe\" " + port) { UseShellExecute = false, RedirectStandardOutput = true });
			// Blocks until the host prints its first line, which comes only after initialization
			// and listener start. Removing the prefix leaves the page URL.
			_url = _host.StandardOutput.ReadLine().Replace("Listening on ", "");
			_page = new WebClient().DownloadString(_url);
		}

		public void Dispose() => _host.Kill();

		/// <summary>
		/// Posts the form as rendered (hidden fields, checked boxes, selected option, editor text)
		/// with the given fields changed; a null value leaves a field out.
		/// </summary>
		private void Post(params (string Name, string Value)[] changes)
		{
			var form = new NameValueCollection();
			// Copies hidden fields such as view state; the pattern expects name before value, and
			// the values are HTML-decoded because they are encoded in the attributes.
			foreach (Match field in Regex.Matches(_page, "<input type=\"hidden\"[^>]*? name=\"([^\"]+)\"[^>]*? value=\"([^\"]*)\""))
				form[field.Groups[1].Value] = WebUtility.HtmlDecode(field.Groups[2].Value);
			// Only checked boxes are sent, with the value "on", as browsers do; unchecked boxes
			// are left out.
			foreach (Match box in Regex.Matches(_page, "type=\"checkbox\" name=\"([^\"]+)\" checked"))
				form[box.Groups[1].Value] = "on";
			// Takes the first option marked selected on the page.
			form["ddlOptionTypes"] = WebUtility.HtmlDecode(Regex.Match(_page, "selected=\"selected\" value=\"([^\"]*)\"").Groups[1].Value);
			form["tbDetails"] = Editor;
			// Changes are applied last, so they override the rendered fields; a null value removes
			// a field, as unchecking a box does.
			foreach (var change in changes)
				if (change.Value == null)
					form.Remove(change.Name);
				else
					form[change.Name] = change.Value;
			_page = Encoding.UTF8.GetString(new WebClient().UploadValues(_url, form));
		}

		private string Label => Regex.Match(_page, "id=\"lblInfo\">([^<]*)<").Groups[1].Value;

		private string Editor => WebUtility.HtmlDecode(Regex.Match(_page, "<textarea[^>]*>\\s*([^<]*)</textarea>").Groups[1].Value);

		private bool NoItems => _page.Contains("No overrides are stored.");

		/// <summary>
		/// Naming the drop-down in __EVENTTARGET imitates its automatic postback.
		/// </summary>
		private void Choose(string type) => Post(("__EVENTTARGET", "ddlOptionTypes"), ("ddlOptionTypes", type));

		/// <summary>
		/// As a user does: choose the type (which refills the editor), then type the text and save.
		/// </summary>
		private void Save(string json)
		{
			Choose(SiteOptions);
			Post(("tbDetails", json), ("btnSave", "Save"));
		}

		/// <summary>
		/// ctl01 is the first repeater row. Unchecking is sent by leaving the field out.
		/// </summary>
		private void SetActive(bool active) => Post(("__EVENTTARGET", "rptOptions$ctl01$chkActive"), ("rptOptions$ctl01$chkActive", active ? "on" : null));

		/// <summary>
		/// The live instance's page size, as the type choice shows it (the blank entry first, so the
		/// choice changes and refills the editor).
		/// </summary>
		private int LivePageSize()
		{
			// Choosing the blank entry first makes the next choice a change, even when SiteOptions
			// was already selected.
			Choose("");
			Choose(SiteOptions);
			return (int)JObject.Parse(Editor)["PageSize"];
		}

		[Fact]
		public void OpeningShowsThePlaceholderAndTheSitesOptionsAfterABlankEntry()
		{
			Assert.True(NoItems);
			var types = Regex.Matches(_page, "<option[^>]* value=\"([^\"]*)\"").Cast<Match>().Select(m => WebUtility.HtmlDecode(m.Groups[1].Value));
			// Only the blank entry and SiteOptions are listed.
			Assert.Equal(new[] { "", SiteOptions }, types);
		}

		[Fact]
		public void ChoosingATypePrefillsItsLiveValuesAndTheBlankEntryClears()
		{
			Choose(SiteOptions);
			Assert.Equal("Create new Example.SiteOptions", Label);
			Assert.Equal("Welcome", (string)JObject.Parse(Editor)["Greeting"]);

			Choose("");
			Assert.Equal("Create new", Label);
			Assert.Equal("", Editor);
		}

		[Fact]
		public void SaveRejectsTextThatLeavesOutAPropertyAndAppliesValidText()
		{
			// ShowBanner is missing, so the text is rejected and nothing is stored.
			Save("{ \"Greeting\": \"Hello\", \"PageSize\": 5 }");
			Assert.Contains("The text must be JSON of the chosen type that sets every property.", _page);
			Assert.True(NoItems);

			Save(Override);
			Assert.False(NoItems);
			// "admin" is the user that the example's sign-in module gives every request.
			Assert.Contains("<td>admin</td>", _page);
			Assert.Equal(5, LivePageSize());
		}

		[Fact]
		public void EditFillsTheEditorWithTheStoredText()
		{
			Save(Override);
			Post(("rptOptions$ctl01$btnEdit", "Edit"));

			Assert.Equal("Editing " + SiteOptions, Label);
			Assert.Equal(5, (int)JObject.Parse(Editor)["PageSize"]);
			// Edit also selects the row's type in the drop-down.
			Assert.Contains("selected=\"selected\" value=\"" + SiteOptions + "\"", _page);
		}

		[Fact]
		public void DeleteRemovesTheRowAndRestoresTheDefault()
		{
			Save(Override);
			Post(("rptOptions$ctl01$btnDelete", "Delete"));

			Assert.True(NoItems);
			Assert.Equal(10, LivePageSize());
		}

		[Fact]
		public void DisablingRestoresTheDefaultSavingStaysUnappliedAndEnablingApplies()
		{
			Save(Override);
			SetActive(false);
			Assert.Equal(10, LivePageSize());

			// The text now has PageSize 7, but saving leaves the disabled row unapplied, so the
			// live value stays 10 until the row is enabled.
			Save(Override.Replace("5", "7"));
			Assert.Equal(10, LivePageSize());

			SetActive(true);
			Assert.Equal(7, LivePageSize());

			SetActive(false);
			// Rewrites every row's stored text so it sets only PageSize. Enabling the row then
			// leaves the default of 10, because the text no longer sets every property.
			var store = Directory.GetFiles(_site, "*OptionsDDS.json", SearchOption.AllDirectories).Single();
			var rows = JObject.Parse(File.ReadAllText(store));
			foreach (var row in rows.Properties())
				row.Value["SerializedOptions"] = "{ \"PageSize\": 7 }";
			File.WriteAllText(store, rows.ToString());
			SetActive(true);
			Assert.Equal(10, LivePageSize());
		}
	}
}
