/*
 * Tests for each job of the web service, made as a remote client would make them, through
 * ServiceClient calls against the running service that the Service fixture shares across the
 * class. A test first logs in, then works under its own top-level project such as /add or /pin.
 * That matters because every test reaches the same in-memory database, so two tests under one path
 * would see each other's items. Text returns a call's answer as text. Send also passes bytes with
 * the call. Received then holds the bytes the last call brought back, and Fetch and Listed read
 * the returned item records through Field.
 */
namespace SybeTor.Tests
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Text;
  using System.Xml.Linq;
  using SybeTor.Utils;
  using Xunit;

  /// <summary>
  /// One test a job, each through the running web service as a remote client would use it.
  /// </summary>
  public class JobTests : IClassFixture<Service>
  {
    /// <summary>
    /// The two contents differ in length and bytes, so a test can tell which version came back from
    /// Get, GetVersion or UndoCheckOut.
    /// </summary>
    static readonly byte[] first = Encoding.ASCII.GetBytes("first version\r\n");
    static readonly byte[] second = Encoding.ASCII.GetBytes("second version, longer\r\n");

    /// <summary>
    /// LogIn with no argument uses the client's default credentials, which the checkout test
    /// expects to show as user tester.
    /// </summary>
    static ServiceClient LoggedIn()
    {
      ServiceClient client = new ServiceClient();
      client.LogIn();
      return client;
    }

    /// <summary>
    /// Always uploads the bytes of first as a text file and returns the service's answer, which the
    /// add test expects not to be "0".
    /// </summary>
    static string Add(ServiceClient client, string path, string comments = "")
    {
      return client.Send("Add", first, "path", path, "comments", comments, "type", "TEXT");
    }

    /// <summary>Adds a file with its first version and checks the second one in.</summary>
    static void AddTwoVersions(ServiceClient client, string path)
    {
      Add(client, path, "added here");
      // The file is checked out before the check-in, so the stored history holds two versions with
      // the comments "added here" and "changed here".
      client.Text("CheckOut", "path", path, "comment", "");
      client.Send("CheckIn", second, "path", path, "comments", "changed here");
    }

    /// <summary>
    /// Gives null when the record has no such element.
    /// </summary>
    static string Field(XElement item, string name) { return (string)item.Element(ServiceClient.Ns + name); }

    /// <summary>
    /// Lists the project recursively with the filter and picks the one record at that path. It
    /// returns null when none matches, and SingleOrDefault throws if two records share the path.
    /// </summary>
    static XElement Listed(ServiceClient client, string project, string filter, string path)
    {
      return client.Fetch("OpenList", "path", project, "version", "", "recursive", true, "filter", filter)
        .SingleOrDefault(item => Field(item, "Path") == path);
    }

    [Fact]
    public void TestAnswersTestPassedWithTheDatabasePath()
    {
      // Test is called without logging in, so it must answer before any session exists.
      string answer = new ServiceClient().Text("Test", "username", "tester", "password", "secret");

      Assert.StartsWith("Test passed.", answer);
      Assert.Contains("database path: ../stubs/srcsafe.ini", answer);
    }

    [Fact]
    public void LogsInWithEncryptedCredentialsAndOut()
    {
      ServiceClient client = new ServiceClient();
      // Before LogIn, a job that needs a session fails with a SOAP fault, and after Logout it
      // fails again.
      Assert.Throws<SoapFault>(() => client.Text("IsControlled", "path", "/"));

      // LogIn returns the negated local UTC offset in ticks. For example, at UTC+2 that is -(7,200
      // s × 10,000,000) = -72,000,000,000.
      Assert.Equal(-TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).Ticks, client.LogIn());
      client.Text("Ping");
      Assert.Equal("true", client.Text("IsControlled", "path", "/"));
      client.Text("Logout");
      Assert.Throws<SoapFault>(() => client.Text("IsControlled", "path", "/"));

      // A database path with no srcsafe.ini behind it must fail the login, as the stub's Open
      // throws for a missing file.
      Assert.Throws<SoapFault>(() => client.LogIn("tester;secret;/nowhere/srcsafe.ini"));
    }

    [Fact]
    public void CreateProjectMakesEveryLevelControlled()
    {
      ServiceClient client = LoggedIn();
      // One call creates /create, /create/a and /create/a/b, while a sibling that was never named
      // stays uncontrolled.
      client.Text("CreateProject", "path", "/create/a/b", "comments", "");

      Assert.Equal("true", client.Text("IsControlled", "path", "/create/a"));
      Assert.Equal("true", client.Text("IsControlled", "path", "/create/a/b"));
      Assert.Equal("false", client.Text("IsControlled", "path", "/create/a/c"));
    }

    [Fact]
    public void AddThenGetGivesBackTheBytes()
    {
      ServiceClient client = LoggedIn();
      // Zero bytes and 255 test that binary content comes back unchanged.
      byte[] binary = { 0, 1, 2, 255, 0, 7 };

      Assert.NotEqual("0", Add(client, "/add/text.txt"));
      Assert.NotEqual("0", client.Send("Add", binary, "path", "/add/data.bin", "comments", "", "type", "BINARY"));
      Assert.NotEqual("0", client.Text("Get", "path", "/add/text.txt"));
      Assert.Equal(first, client.Received);
      client.Text("Get", "path", "/add/data.bin");
      Assert.Equal(binary, client.Received);

      // An Add sent without bytes fails and leaves no item behind.
      Assert.Throws<SoapFault>(() => client.Text("Add", "path", "/add/none.txt", "comments", "", "type", "TEXT"));
      Assert.Equal("false", client.Text("IsControlled", "path", "/add/none.txt"));
    }

    [Fact]
    public void ChecksOutAndIn()
    {
      ServiceClient client = LoggedIn();
      Add(client, "/checkout/f.txt");

      client.Text("CheckOut", "path", "/checkout/f.txt", "comment", "");
      Assert.Equal(first, client.Received);
      XElement item = Listed(client, "/checkout", "CHECKED FILE FOLDER", "/checkout/f.txt");
      Assert.Equal("true", Field(item, "IsChecked"));
      Assert.Equal("tester", Field(item, "CheckedBy"));

      client.Send("CheckIn", second, "path", "/checkout/f.txt", "comments", "");
      client.Text("Get", "path", "/checkout/f.txt");
      Assert.Equal(second, client.Received);

      // SilentCheckOut sends no bytes back, so Received is null, while UndoCheckOut sends the
      // latest version, here second.
      client.Text("SilentCheckOut", "path", "/checkout/f.txt", "comment", "");
      Assert.Null(client.Received);
      client.Text("UndoCheckOut", "path", "/checkout/f.txt");
      Assert.Equal(second, client.Received);
      Assert.Equal("false", Field(Listed(client, "/checkout", "CHECKED FILE FOLDER", "/checkout/f.txt"), "IsChecked"));

      client.Text("SilentCheckOut", "path", "/checkout/f.txt", "comment", "");
      client.Text("SilentUndoCheckOut", "path", "/checkout/f.txt");
      Assert.Null(client.Received);
    }

    [Fact]
    public void GetVersionGivesThatVersionsBytes()
    {
      ServiceClient client = LoggedIn();
      AddTwoVersions(client, "/version/f.txt");

      client.Text("GetVersion", "path", "/version/f.txt", "version", "1");
      Assert.Equal(first, client.Received);
      // Asking for a version beyond the two that exist fails with a message naming that version,
      // and asking for a version of a project fails too.
      Assert.Contains("Version 9 is absent", Assert.Throws<SoapFault>(() => client.Text("GetVersion", "path", "/version/f.txt", "version", "9")).Message);
      Assert.Throws<SoapFault>(() => client.Text("GetVersion", "path", "/version", "version", "1"));
    }

    [Fact]
    public void ListsWhatIsStored()
    {
      ServiceClient client = LoggedIn();
      Add(client, "/list/a.txt");
      AddTwoVersions(client, "/list/sub/b.txt");
      client.Send("Add", new byte[] { 0, 1 }, "path", "/list/sub/c.bin", "comments", "", "type", "BINARY");

      // The answer counts the listed records, and the project itself is counted: /list, a.txt,
      // sub, b.txt and c.bin make 5.
      Assert.Equal("5", client.Text("OpenList", "path", "/list", "version", "", "recursive", true, "filter", "FILE FOLDER BINARY"));
      // Records are fetched in pages. After the first 3, asking for 9 returns only the 2 that
      // remain.
      List<XElement> items = client.Call("Fetch", null, "records", 3).Descendants(ServiceClient.Ns + "SCCItem").ToList();
      items.AddRange(client.Call("Fetch", null, "records", 9).Descendants(ServiceClient.Ns + "SCCItem"));
      Assert.Equal(new[] { "/list", "/list/a.txt", "/list/sub", "/list/sub/b.txt", "/list/sub/c.bin" }, items.Select(i => Field(i, "Path")));
      Assert.Equal(new[] { "list", "a.txt", "sub", "b.txt", "c.bin" }, items.Select(i => Field(i, "Name")));
      Assert.Equal(new[] { "false", "true", "false", "true", "true" }, items.Select(i => Field(i, "IsFile")));
      // Only files carry a version. b.txt is at 2 because AddTwoVersions checked it in once more.
      Assert.Equal(new[] { "1", "2", "1" }, items.Where(i => Field(i, "IsFile") == "true").Select(i => Field(i, "Version")));
      // Only c.bin is binary, since it was added with type BINARY and the others with TEXT.
      Assert.Equal(new[] { "false", "false", "false", "false", "true" }, items.Select(i => Field(i, "IsBinary")));

      // Without recursion only the project and its direct children are listed, so nothing under
      // /list/sub appears.
      Assert.Equal(new[] { "/list", "/list/a.txt", "/list/sub" },
        client.Fetch("OpenList", "path", "/list", "version", "", "recursive", false, "filter", "FILE FOLDER").Select(i => Field(i, "Path")));
    }

    [Fact]
    public void HistoryHoldsTheChangesWithinTheDates()
    {
      ServiceClient client = LoggedIn();
      // Taken before anything is added, so an end date of before must exclude every change, while
      // -1 leaves that end of the range open.
      long before = DateTime.Now.Ticks;
      AddTwoVersions(client, "/history/f.txt");

      List<XElement> entries = client.Fetch("OpenHistory", "path", "/history", "recursive", true, "startDate", -1, "endDate", -1)
        .Where(entry => Field(entry, "Path") == "/history/f.txt").ToList();
      // History comes newest first, so the check-in comment precedes the add comment.
      Assert.Equal(new[] { "changed here", "added here" }, entries.Select(entry => Field(entry, "Comment")));
      Assert.All(entries, entry => Assert.Equal("tester", Field(entry, "User")));
      Assert.All(entries, entry => Assert.NotEqual("0", Field(entry, "Timestamp")));

      Assert.Empty(client.Fetch("OpenHistory", "path", "/history", "recursive", true, "startDate", -1, "endDate", before));

      // A newer project entry past the end date does not hide an older one with the same label.
      long added = DateTime.Now.Ticks;
      Add(client, "/history/g.txt");
      Assert.Contains(client.Fetch("OpenHistory", "path", "/history", "recursive", false, "startDate", -1, "endDate", added),
        entry => Field(entry, "Path") == "/history");
    }

    [Fact]
    public void DeleteKeepsTheItemUntilItIsRecoveredOrDestroyed()
    {
      ServiceClient client = LoggedIn();
      Add(client, "/delete/f.txt");

      // A delete that is not permanent keeps the item controlled. A plain listing hides it, and a
      // listing with DELETED shows it.
      client.Text("Delete", "path", "/delete/f.txt", "permanently", false);
      Assert.Equal("true", client.Text("IsControlled", "path", "/delete/f.txt"));
      Assert.Null(Listed(client, "/delete", "FILE FOLDER", "/delete/f.txt"));
      Assert.Equal("true", Field(Listed(client, "/delete", "DELETED FILE FOLDER", "/delete/f.txt"), "IsDeleted"));

      client.Text("Recover", "path", "/delete/f.txt");
      Assert.Equal("false", Field(Listed(client, "/delete", "FILE FOLDER", "/delete/f.txt"), "IsDeleted"));

      // A permanent delete removes the item, so it is no longer controlled.
      client.Text("Delete", "path", "/delete/f.txt", "permanently", true);
      Assert.Equal("false", client.Text("IsControlled", "path", "/delete/f.txt"));
    }

    [Fact]
    public void LabelNamesAVersion()
    {
      ServiceClient client = LoggedIn();
      Add(client, "/label/f.txt");
      // The label is set while f.txt has only its first version, so fetching by label must give
      // first even after second is checked in.
      client.Text("CreateLabel", "path", "/label/f.txt", "label", "release 1");
      client.Text("CheckOut", "path", "/label/f.txt", "comment", "");
      client.Send("CheckIn", second, "path", "/label/f.txt", "comments", "");

      client.Text("GetVersion", "path", "/label/f.txt", "version", "release 1");
      Assert.Equal(first, client.Received);
      Assert.Contains(client.Fetch("OpenHistory", "path", "/label/f.txt", "recursive", false, "startDate", -1, "endDate", -1),
        entry => Field(entry, "Label") == "release 1");
    }

    [Fact]
    public void ShareLinksAFileIntoTwoProjectsUntilBranched()
    {
      ServiceClient client = LoggedIn();
      Add(client, "/share/a/f.txt");
      client.Text("CreateProject", "path", "/share/b", "comments", "");

      // After Share both paths are links to one file and both report IsShared.
      client.Text("Share", "project", "/share/b", "path", "/share/a/f.txt", "comments", "");
      Assert.Equal("true", Field(Listed(client, "/share", "SHARED FILE FOLDER", "/share/a/f.txt"), "IsShared"));
      Assert.Equal("true", Field(Listed(client, "/share", "SHARED FILE FOLDER", "/share/b/f.txt"), "IsShared"));

      // Branch gives the /share/b link a history of its own. Each file then has a single link, so
      // neither path counts as shared.
      client.Text("Branch", "path", "/share/b/f.txt", "comments", "");
      Assert.Equal("false", Field(Listed(client, "/share", "SHARED FILE FOLDER", "/share/a/f.txt"), "IsShared"));
      Assert.Equal("false", Field(Listed(client, "/share", "SHARED FILE FOLDER", "/share/b/f.txt"), "IsShared"));
    }

    [Fact]
    public void PinHoldsAFileAtAVersionUntilUnpinned()
    {
      ServiceClient client = LoggedIn();
      AddTwoVersions(client, "/pin/f.txt");

      // Pinned at 1 while the latest version is 2, the listing must report version 1 and the text
      // Pinned.
      client.Text("Pin", "path", "/pin/f.txt", "version", "1");
      XElement item = Listed(client, "/pin", "PINNED FILE FOLDER", "/pin/f.txt");
      Assert.Equal("Pinned", Field(item, "IsPinned"));
      Assert.Equal("1", Field(item, "Version"));

      client.Text("Unpin", "path", "/pin/f.txt");
      Assert.Equal("Unpinned", Field(Listed(client, "/pin", "PINNED FILE FOLDER", "/pin/f.txt"), "IsPinned"));
    }

    [Fact]
    public void MoveTakesAProjectUnderAnother()
    {
      ServiceClient client = LoggedIn();
      Add(client, "/move/a/sub/f.txt");
      client.Text("CreateProject", "path", "/move/b", "comments", "");

      // The project moves with its contents, so f.txt is found under /move/b/sub and the old path
      // is no longer controlled.
      client.Text("Move", "path", "/move/a/sub", "project", "/move/b");
      Assert.NotNull(Listed(client, "/move", "FILE FOLDER", "/move/b/sub/f.txt"));
      Assert.Equal("false", client.Text("IsControlled", "path", "/move/a/sub"));
    }

    [Fact]
    public void IsDifferentComparesStreams()
    {
      Assert.False(StreamHelper.IsDifferent(new MemoryStream(second), new MemoryStream(second)));
      // The copy differs from second in one bit of one byte, so equal lengths alone must not count
      // as equal.
      byte[] changed = (byte[])second.Clone();
      changed[5] ^= 1;
      Assert.True(StreamHelper.IsDifferent(new MemoryStream(second), new MemoryStream(changed)));
      // The streams hold the same bytes but come in reads of different sizes. Partial reads must
      // not be taken for a difference.
      Assert.False(StreamHelper.IsDifferent(new ShortReadStream(second), new MemoryStream(second)));
    }

    /// <summary>Returns at most 10 bytes a Read, as a network stream may.</summary>
    class ShortReadStream : MemoryStream
    {
      public ShortReadStream(byte[] data) : base(data) { }
      /// <summary>
      /// Caps each read at 10 bytes. The 24 bytes of second then arrive as 10, 10 and 4.
      /// </summary>
      public override int Read(byte[] buffer, int offset, int count) { return base.Read(buffer, offset, Math.Min(count, 10)); }
    }
  }
}
