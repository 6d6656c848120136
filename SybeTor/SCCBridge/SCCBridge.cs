/*
 * Wraps a SourceSafe database in a COM+ serviced component exposed through ISCCBridge. Login opens
 * a VSSDatabase and keeps the credentials, and every other operation first passes CheckConnection,
 * then turns a bridge path such as "/a/b.txt" into a VSS spec by prefixing "$". Operations that
 * write a working file clear the attributes of the files in its folder and return the FILETIME of
 * the item's current version from GetTimestamp. Listing and history walk projects recursively into
 * SCCItem arrays, reading pin state from the action text of project history. Logout disposes the
 * component, after which Login also throws.
 */
namespace SybeTor.SCCBridge
{
  using System;
  using System.Collections;
  using System.Runtime.InteropServices;
  using System.EnterpriseServices;
  using System.Text;

  using SourceSafeTypeLib;

  using SybeTor.Utils;

  /// <summary>
  /// Long results are FILETIME values, while GetHistory's startDate and endDate are compared with
  /// DateTime ticks, with -1 meaning no bound.
  /// </summary>
  [Guid("82AC4A82-DFD1-4745-8A1B-4B2F305AD8D2")]
  public interface ISCCBridge
  {
    string Database
    {
      get;
    }
    void Login(string UserName, string Password, string Database);
    void Logout();

    void CreateProject(string Path, string Comment);

    long Add(string Path, string Local, string Comment, FileType type);
    void Delete(string Path, bool Permanently);
    void Recover(string Path);

    long CheckOut(string Path, string Local, string Comment);
    long CheckIn(string Path, string Local, string Comment);
    long UndoCheckOut(string Path, string Local);
    long Get(string Path, string Local);

    SCCItem[] GetList(string Path, string Version, bool Recursive, FilterOptions filter);
    SCCItem QueryItemInfo(SCCItem Item);
    SCCItem[] GetHistory(string Path, bool Recursive, long startDate, long endDate);
    long GetVersion(string Path, string Local, string Version);

    void CreateLabel(string Path, string Label);
    void Branch(string Path, string Comment);

    void Share(string ProjectPath, string ItemPath, string Comment);
    void Pin(string Path, string Version);
    void Unpin(string Path);

    void Move(string ProjectPath, string ItemPath);

    bool IsControlled(string Path);
  }

  [
    Guid("9488ADD3-6383-425a-B964-B8DC39E9541A"),
    SecurityRole("Everyone", true)
  ]
  public class SourceSafeBridge : ServicedComponent, ISCCBridge 
  {
    #region fields
    /// <summary>
    /// Null until Login succeeds, and again after a failed Login or Logout; CheckConnection rejects
    /// calls while it is null.
    /// </summary>
    VSSDatabase Repository = null;
    /// <summary>
    /// Once true it is never reset, so Login and every operation throw ObjectDisposedException for
    /// the rest of the instance's life.
    /// </summary>
    private bool disposed = false;
    #endregion

    #region helpers
    /// <summary>
    /// Releases the COM database only when disposing is true, but marks the instance disposed for
    /// either argument.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      if (!this.disposed)
      {
        if(disposing)
        {
          // Release the database
          if(Repository != null && System.Runtime.InteropServices.Marshal.IsComObject(Repository))
          {
            System.Runtime.InteropServices.Marshal.ReleaseComObject(Repository);
          }

          Repository = null;
        }
      }
      this.disposed = true;
    }

    public string Database
    {
      get 
      {
        return Repository == null ? "" : Repository.SrcSafeIni;
      }
    }

    /// <summary>
    /// Kept so GetHistory can reopen the database with the same credentials; userName is also used
    /// for the project rights check in IsValidItem.
    /// </summary>
    private string database = null;
    private string userName = null;
    private string password = null;

    public void Login(string UserName, string Password, string Database)
    {
      if (disposed) throw new ObjectDisposedException("SourceSafeBridge");
			
      try
      {
        Repository = new VSSDatabase();

        //the path to srcsafe.ini
        Repository.Open(Database, UserName, Password);
        // The credentials are stored only after Open succeeds, so a failed Login keeps those of
        // the last successful one.
        this.database = Database;
        this.userName = UserName;
        this.password = Password;
      }
      catch(Exception e)
      {
        // Resetting to null makes later calls fail in CheckConnection with "Connection is closed"
        // instead of using a half-opened database.
        Repository = null;
        throw e;
      }
    }

    public void Logout()
    {
      // Disposing here is final: a later Login throws ObjectDisposedException rather than
      // reconnecting.
      this.Dispose(true);
    }

    public void CreateProject(string Path, string Comment)
    {
      CheckConnection();

      // The appended "/" makes the last segment of Path a project too, since GetParent never
      // creates the final segment; "/a/b" becomes "/a/b/", which splits as "", "a", "b", "" and
      // creates up to "$/a/b".
      GetParent(Path + "/", Comment);
    }

    public long Add(string Path, string Local, string Comment, FileType type)
    {
      CheckConnection();

      // Only the projects above the file are created here, with an empty comment; the file is
      // added from Local, and the last segment of Path is not passed to Add.
      VSSItem vssProject = GetParent(Path, "");
			
      VSSFlags binaryFlags;

      // TEXT and BINARY force the file type, while AUTO_DETECT and any other value fall to
      // VSSFLAG_BINTEST.
      switch(type)
      {
        case FileType.BINARY:
          binaryFlags = VSSFlags.VSSFLAG_BINBINARY;
          break;
        case FileType.TEXT:
          binaryFlags = VSSFlags.VSSFLAG_BINTEXT;
          break;
        default:
          binaryFlags = VSSFlags.VSSFLAG_BINTEST;
          break;
      }

      // vssProject now holds the added file, so the timestamp returned is that of the file's first
      // version.
      vssProject = vssProject.Add(Local, Comment, (int)binaryFlags);
      // Sets every file in Local's parent folder to Normal, not only Local, clearing flags such as
      // read-only on its neighbours too.
      ResetFilesAttributes(Local);
      return(GetTimestamp(vssProject));
    }
		
    public void Delete(string Path, bool Permanently)
    {
      CheckConnection();

      VSSItem vssItem = getVSSItem(Path, true);

      // Destroy removes the item for good, while the Deleted flag leaves it recoverable through
      // Recover.
      if (Permanently)
        vssItem.Destroy();
      else
        vssItem.Deleted = true;
    }

    public void Recover(string Path)
    {
      CheckConnection();

      VSSItem vssItem = getVSSItem(Path, true);

      // getVSSItem falls back to looking up deleted items, so a deleted path is found here; an
      // item that is not deleted is left as it is.
      if (vssItem.Deleted)
        vssItem.Deleted = false;
    }

    public long CheckOut(string Path, string Local, string Comment)
    {
      CheckConnection();

      IVSSItem vssItem = getVSSItem(Path, true);

      vssItem.Checkout(Comment, Local, 0);
      ResetFilesAttributes(Local);
      return(GetTimestamp(vssItem));
    }

    public long CheckIn(string Path, string Local, string Comment)
    {
      CheckConnection();

      VSSItem vssItem = getVSSItem(Path, true);

      vssItem.Checkin(Comment, Local, 0);
      ResetFilesAttributes(Local);
      return(GetTimestamp(vssItem));
    }

    public long UndoCheckOut(string Path, string Local)
    {
      CheckConnection();

      VSSItem vssItem = getVSSItem(Path, true);

      vssItem.UndoCheckout(Local, 0);
      ResetFilesAttributes(Local);
      return(GetTimestamp(vssItem));
    }

    public long Get(string Path, string Local)
    {
      CheckConnection();

      VSSItem vssItem = getVSSItem(Path, true);
			
      // Local is passed by reference, so the attribute reset and the return use whatever value it
      // holds after the call.
      vssItem.Get(ref Local, 0);
      ResetFilesAttributes(Local);
      return(GetTimestamp(vssItem));
    }

    public SCCItem[] GetList(string Path, string Version, bool Recursive, FilterOptions filter)
    {
      CheckConnection();

      // The PINNED bit decides whether getVSSItem searches the parent project for the pinned copy
      // of a file.
      bool showPinned = (0 != (filter & FilterOptions.PINNED));

      ArrayList result = new ArrayList();

      // Any failure, such as a missing path or version, is swallowed: the caller gets the items
      // gathered so far, possibly none.
      try
      {
        VSSItem root = getVSSItem(Path, showPinned, Version);

        getItems(result, root, Recursive, filter);
      }
      catch
      {
      }

      return (SCCItem[])result.ToArray(typeof(SCCItem));
    }

    public SCCItem QueryItemInfo(SCCItem Item)
    {
      CheckConnection();

      // The spec with "$" is compared with the specs of history entries and built into the pin
      // action text below.
      string itemSpec = "$" + Item.Path;
      VSSItem vssItem = getVSSItem(Item.Path, Item.IsPinned == PinState.Unknown, Item.Version);

      // A Timestamp of 0 means the history fields were not filled yet. For a project only its own
      // entries are read, not recursively and ignoring files; the first entry with the item's
      // version number and spec fills the fields, and the nonzero Timestamp then blocks later
      // matches.
      if (Item.Timestamp == 0)
      {
        int versionNumber = vssItem.VersionNumber;
        VSSFlags flags = Item.IsFile ? 0 : VSSFlags.VSSFLAG_RECURSNO | VSSFlags.VSSFLAG_HISTIGNOREFILES;
        foreach (
          IVSSVersion ssHistory in vssItem.get_Versions((int)flags)
          )
        {
          if (0 == Item.Timestamp && versionNumber == ssHistory.VersionNumber)
          {
            if (itemSpec == ssHistory.VSSItem.Spec)
            {
              Item.Label = ssHistory.Label;
              Item.Action = ssHistory.Action;
              Item.Comment = ssHistory.Comment;
              Item.User = ssHistory.Username;
              Item.Timestamp = ssHistory.Date.ToFileTime();
            }
          }
        }
      }

      // The parent project's history decides the state: the first entry whose action equals, for
      // Path "/p/f.txt" and Version "3", "Pinned $/p/f.txt to version 3" or "Unpinned $/p/f.txt"
      // sets it. Without a match it stays Unknown, and any exception, such as a missing parent,
      // makes it Unpinned.
      if (Item.IsPinned == PinState.Unknown)
      {
        try
        {
          VSSItem project = vssItem.Parent;

          string pinAction = "Pinned " + itemSpec +
            " to version " + Item.Version;

          string unpinAction = "Unpinned " + itemSpec;

          foreach (
            IVSSVersion ssHistory in project.get_Versions((int)(VSSFlags.VSSFLAG_RECURSNO | VSSFlags.VSSFLAG_HISTIGNOREFILES))
            )
          {
            if (Item.IsPinned == PinState.Unknown)
            {
              string action = ssHistory.Action;

              if (action == pinAction)
              {
                Item.IsPinned = PinState.Pinned;
              }
              else if (action == unpinAction)
              {
                Item.IsPinned = PinState.Unpinned;
              }
            }
          }
        }
        catch
        {
          Item.IsPinned = PinState.Unpinned;
        }
      }

      return Item;
    }

    public SCCItem[] GetHistory(string Path, bool Recursive, long startDate, long endDate)
    {
      CheckConnection();

      // Update database, because history doesn't have fresh information.
      if (System.Runtime.InteropServices.Marshal.IsComObject(Repository))
      {
        System.Runtime.InteropServices.Marshal.ReleaseComObject(Repository);
      }

      // Login replaces Repository with a new VSSDatabase opened with the stored credentials; if
      // that fails Repository becomes null and the exception propagates.
      Login(userName, password, database);

      ArrayList result = new ArrayList();
      VSSItem root = getVSSItem(Path, true);

      getHistoryItems(result, root, Recursive, startDate, endDate);

      return (SCCItem[])result.ToArray(typeof(SCCItem));
    }

    public long GetVersion(string Path, string Local, string Version)
    {
      CheckConnection();

      // Unlike getVSSItem, this lookup does not search deleted items or catch errors, so a missing
      // path throws from the library.
      VSSItem vssFile = Repository.get_VSSItem("$" + Path, false);

      // A project has no versions to fetch.
      if (vssFile.Type == (int)VSSItemType.VSSITEM_PROJECT)
        throw new System.InvalidOperationException("Operation is allowed only for files");

      IVSSItem vssVersion = vssFile.get_Version(Version);

      if (vssVersion == null)
        throw new System.IO.FileNotFoundException(String.Format(
          "Version {0} is absent", Version), Path);

      // The version is fetched again by its own VersionNumber, as getVSSItem also does, before it
      // is written to Local.
      vssVersion = vssVersion.get_Version(vssVersion.VersionNumber);
      vssVersion.Get(ref Local, 0);
      ResetFilesAttributes(Local);
      return(GetTimestamp(vssVersion));
    }

    public void CreateLabel(string Path, string Label)
    {
      CheckConnection();

      VSSItem vssItem = getVSSItem(Path, true);

      vssItem.Label(Label, "");
    }

    public void Branch(string Path, string Comment)
    {
      CheckConnection();

      VSSItem vssItem = getVSSItem(Path, true);
			
      vssItem.Branch(Comment, 0);
    }

    public void Share(string ProjectPath, string ItemPath, string Comment)
    {
      CheckConnection();

      VSSItem vssProject = Repository.get_VSSItem("$" + ProjectPath, false);
      VSSItem vssItem = getVSSItem(ItemPath, true);
			
      // The working folder of the target project is set to empty before the item is shared into
      // it.
      vssProject.LocalSpec = "";
      vssProject.Share(vssItem, Comment, 0);
    }

    public void Pin(string Path, string Version)
    {
      CheckConnection();

      VSSItem vssItem = Repository.get_VSSItem("$" + Path, false);
      VSSItem project = vssItem.Parent;
			
      // Pinning shares the chosen version of the item back into its own parent project; a missing
      // version throws FileNotFoundException before anything changes.
      vssItem = vssItem.get_Version(Version);
      if (vssItem == null)
        throw new System.IO.FileNotFoundException(String.Format(
          "Version {0} is absent", Version), Path);

      project.LocalSpec = "";
      project.Share(vssItem, "", 0);
    }

    public void Unpin(string Path)
    {
      CheckConnection();

      VSSItem vssItem = getVSSItem(Path, true);
      VSSItem project = vssItem.Parent;
      // Unpinning repeats Pin's share into the parent, but with the version argument 0 instead of
      // a chosen version.
      vssItem = vssItem.get_Version(0);
	
      project.LocalSpec = "";
      project.Share(vssItem, "", 0);
    }

    public void Move(string ProjectPath, string ItemPath)
    {
      CheckConnection();

      VSSItem vssProject = Repository.get_VSSItem("$" + ProjectPath, false);
      VSSItem vssItem = getVSSItem(ItemPath, true);

      // Both working folders are set to empty before the move.
      vssItem.LocalSpec = "";
      vssProject.LocalSpec = "";
      vssItem.Move(vssProject);
    }

    public bool IsControlled(string Path)
    {
      CheckConnection();
			
      // Returns true also for a deleted item, because getVSSItem retries the lookup with the
      // deleted flag; false only when both lookups fail.
      return(null != getVSSItem(Path, false));
    }
  #endregion

    #region private helpers
    private void ResetFilesAttributes(string fileName)
    {
      // Throws if the parent folder of fileName does not exist.
      System.IO.DirectoryInfo dir = System.IO.Directory.GetParent(fileName);

      foreach (System.IO.FileInfo fInfo in dir.GetFiles())
      {
        fInfo.Attributes = System.IO.FileAttributes.Normal;
      }
    }

    /// <summary>
    /// Walks the item's history and returns the FILETIME of the first entry whose version number
    /// and spec match the item, or 0 when none does. For a project only its own entries are read,
    /// so a file at version 5 takes the date of the entry numbered 5 for that same spec.
    /// </summary>
    private long GetTimestamp(IVSSItem ssItem)
    {
      long timestamp = 0;
      long version = ssItem.VersionNumber;
      string itemSpec = ssItem.Spec;
      VSSFlags flags = ssItem.Type == (int)VSSItemType.VSSITEM_FILE ? 0 : VSSFlags.VSSFLAG_HISTIGNOREFILES | VSSFlags.VSSFLAG_RECURSNO;

      foreach (
        IVSSVersion ssHistory in ssItem.get_Versions((int)flags)
        )
      {
        if (0 == timestamp && version == ssHistory.VersionNumber && itemSpec == ssHistory.VSSItem.Spec)
        {
          timestamp = ssHistory.Date.ToFileTime();
        }
      }

      return(timestamp);
    }

    /// <summary>
    /// Walks up the path to the deepest existing project, then creates each missing project below
    /// it with Comment. For "/a/b/c.txt" where only "$/a" exists, it creates "b" and returns
    /// "$/a/b". The last path segment is never created.
    /// </summary>
    private VSSItem GetParent(string Path, string Comment)
    {
      string[] path = Path.Split('/');

      int index = path.Length - 1;
      VSSItem vssProject = null;
      string root;

      // Lookups that throw count as missing. Stopping at index 1 keeps the loop from trying "$"
      // alone, the join of only the empty segment before the leading "/"; the fallback below
      // starts at "$/" instead.
      while (vssProject == null && index > 1)
      {
        root = "$" + string.Join("/", path, 0, index);
        try
        {
          vssProject = Repository.get_VSSItem(root, false);
        }
        catch
        {
          index--;
        }
      }

      if (null == vssProject)
      {
        index = 1;
        vssProject = Repository.get_VSSItem("$/", false);
      }

      // Creates each segment from path[index] up to path[Length - 2], each under the one before.
      for (; index < path.Length - 1; index++)
      {
        vssProject = vssProject.NewSubproject(path[index], Comment);
      }
      return(vssProject);
    }

    /// <summary>
    /// Adds root first, then, for a project that is not deleted, its children that pass the filter.
    /// With recursive set, child projects recurse and add themselves; otherwise each child, project
    /// or file, is added as one item. An invalid root adds nothing, so a filter without FOLDER
    /// makes listing a project return empty.
    /// </summary>
    private void getItems(ArrayList result, IVSSItem root, bool recursive, FilterOptions filter)
    {
      if (!IsValidItem(root, filter))
        return;

      bool showPinned = (0 != (filter & FilterOptions.PINNED));
      SCCItem Item = GetMainInfo(root);

      // This overrides any pin state set by GetMainInfo: Unknown when PINNED is requested, so
      // QueryItemInfo can resolve it later, otherwise Unpinned.
      Item.IsPinned = showPinned ? PinState.Unknown : PinState.Unpinned;

      result.Add(Item);

      int iProjectType = (int)VSSItemType.VSSITEM_PROJECT;

      if (root.Deleted || root.Type != iProjectType)
        return;

      // Deleted children are fetched only when the DELETED bit is set.
      IVSSItems Items = root.get_Items(0 != (filter & FilterOptions.DELETED));

      foreach (IVSSItem vssItem in Items)
      {
        if (IsValidItem(vssItem, filter))
        {
          if (recursive && vssItem.Type == iProjectType)
          {
            getItems(result, vssItem, true, filter);
          }
          else
          {
            Item = GetMainInfo(vssItem);
            Item.IsPinned = showPinned ? PinState.Unknown : PinState.Unpinned;
            result.Add(Item);
          }
        }
      }
    }

    /// <summary>
    /// A file needs FILE, plus BINARY if binary and CHECKED if checked out; a project needs FOLDER
    /// and, when project rights are enabled, nonzero rights for the logged-in user. Deleted items
    /// then pass only with DELETED and skip the shared check, while items with more than one link
    /// need SHARED. With FILE|FOLDER, a plain text file passes but a binary file does not.
    /// </summary>
    bool IsValidItem(IVSSItem Item, FilterOptions filter)
    {
      if (null == Item)
        return false;

      bool isFile = (Item.Type == (int)VSSItemType.VSSITEM_FILE);

      if (isFile)
      {
        if ((filter & FilterOptions.FILE) == 0) return false;

        if (Item.Binary && (filter & FilterOptions.BINARY) == 0) return false;
        if (Item.IsCheckedOut != 0 && (filter & FilterOptions.CHECKED) == 0) return false;
      }
      else
      {
        if ((filter & FilterOptions.FOLDER) == 0) return false;

        // Check Directory Rights
        if (Repository.ProjectRightsEnabled)
        {
          VSSUser ssUser = Repository.get_User(userName);
          if (ssUser.get_ProjectRights(Item.Spec) == 0)
            return false;
        }
      }

      if (Item.Deleted) return(0 != (filter & FilterOptions.DELETED));

      if (Item.Links.Count > 1 && (filter & FilterOptions.SHARED) == 0) return false;

      return true;
    }

    /// <summary>
    /// Collects the pin actions in a project's own history as keys such as "$/p/f.txt to version
    /// 3", which getHistoryItems matches against spec, " to version " and version number. A pin is
    /// skipped if an "Unpinned" entry for the same spec came earlier in the enumeration; only keys
    /// matter, values are null.
    /// </summary>
    private Hashtable GetPinned(VSSItem ssProject)
    {
      Hashtable result = new Hashtable();
      Hashtable toRemove = new Hashtable();

      string pinComment = " to version ";
      string pinPrefix = "Pinned ";
      string unpinPrefix = "Unpinned ";

      VSSFlags flags = VSSFlags.VSSFLAG_RECURSNO | VSSFlags.VSSFLAG_HISTIGNOREFILES;

      foreach (
        IVSSVersion ssHistory in ssProject.get_Versions((int)flags)
        )
      {
        string action = ssHistory.Action;

        if (action.StartsWith(pinPrefix))
        {
          // Each key is the spec of the pinned or unpinned item. An action that starts with "Pinned "
          // but has no " to version " part would make Substring throw.
          string hash = action.Substring(pinPrefix.Length, action.IndexOf(pinComment) - pinPrefix.Length);

          if (!toRemove.ContainsKey(hash))
          {
            result[action.Substring(pinPrefix.Length)] = null;
          }
        }
        else if (action.StartsWith(unpinPrefix))
        {
          toRemove[action.Substring(unpinPrefix.Length)] = null;
        }
      }

      return result;
    }

    private void CheckConnection()
    {
      // The disposed check comes first, so a logged-out instance reports ObjectDisposedException
      // rather than a closed connection.
      if (disposed) throw new ObjectDisposedException("SourceSafeBridge");
      if (Repository == null)
        throw new System.InvalidOperationException("Connection is closed");
    }

    private VSSItem getVSSItem(string path, bool showPinnedFiles)
    {
      return(getVSSItem(path, showPinnedFiles, null));
    }

    /// <summary>
    /// With a version, it returns that version re-fetched by its number, with errors from that step
    /// ignored, or null if the version is absent, whatever showPinnedFiles is. A project is
    /// returned as found. If the lookup throws or finds nothing, it retries with the deleted flag
    /// and returns null if that fails too. For a file with showPinnedFiles, it returns the live
    /// child of the parent whose spec matches, or else the item first found.
    /// </summary>
    private VSSItem getVSSItem(string path, bool showPinnedFiles, string version)
    {
      VSSItem vssItem = null;
      string root = "$" + path;
      int iFileType = (int)VSSItemType.VSSITEM_FILE;
      int versionNumber;

      try
      {
        vssItem = Repository.get_VSSItem(root, false);

        if (vssItem != null)
        {
          if (version != null && version.Length > 0)
          {
            vssItem = vssItem.get_Version(version);
            if (vssItem != null)
            {
              try
              {
                versionNumber = vssItem.VersionNumber;
                vssItem = vssItem.get_Version(versionNumber);
              }
              catch
              {
              }
            }
            return(vssItem);
          }
          else if (vssItem.Type != iFileType)
          {
            return(vssItem);
          }
        }
      }
      catch
      {
        vssItem = null;
      }

      if (null == vssItem)
      {
        try
        {
          return(Repository.get_VSSItem(root, true));
        }
        catch
        {
          return(null);
        }
      }

      if (showPinnedFiles)
      {
        VSSItem vssProject = vssItem.Parent;

        foreach (VSSItem item in vssProject.get_Items(false))
        {
          if (iFileType == item.Type && root == item.Spec)
          {
            return(item);
          }
        }
      }

      return(vssItem);
    }

    /// <summary>
    /// A null item gives a default SCCItem with Pin state Unknown. Path drops the leading "$", and
    /// Version is the version number as a decimal string. Timestamp and the history fields stay
    /// empty for QueryItemInfo or the history code to fill.
    /// </summary>
    private SCCItem GetMainInfo(IVSSItem ssItem)
    {
      SCCItem Item = new SCCItem();

      if (null == ssItem)
      {
        return(Item);
      }

      Item.Name = ssItem.Name;
      Item.Version = ssItem.VersionNumber.ToString();
      Item.Path = ssItem.Spec.Substring(1);
      Item.IsFile = (int)VSSItemType.VSSITEM_FILE == ssItem.Type;
      Item.CheckedBy = "";

      if (ssItem.Deleted)
      {
        Item.IsDeleted = true;
        Item.IsPinned = PinState.Unpinned;
      }
      else if (Item.IsFile)
      {
        Item.IsShared = ssItem.Links.Count > 1;
        Item.IsBinary = ssItem.Binary;
        if (ssItem.IsCheckedOut != 0)
        {
          Item.IsChecked = true;
          Item.IsPinned = PinState.Unpinned;

          StringBuilder users = new StringBuilder();

          foreach(IVSSCheckout checkOut in ssItem.Checkouts)
          {
            users.AppendFormat(",{0}", checkOut.Username);
          }
          // Each user is written with a leading comma and the first character is then dropped, so
          // users "a" and "b" give ",a,b" and then "a,b".
          Item.CheckedBy = users.ToString(1, users.Length - 1);
        }
      }
      else
      {
        // Projects, deleted items and checked-out files are marked Unpinned, while other files
        // keep Unknown.
        Item.IsPinned = PinState.Unpinned;
      }

      return(Item);
    }

    /// <summary>
    /// Compares with DateTime ticks, not FILETIME. The start is inclusive and the end exclusive,
    /// and -1 leaves that side open: with start 100 and end 200, ticks 100 pass and 200 fail.
    /// </summary>
    private bool IsValidDate(IVSSVersion vssVersion, long startDate, long endDate)
    {
      long versionDate = vssVersion.Date.Ticks;

      if (startDate == -1 || startDate <= versionDate)
      {
        if (endDate == -1 || endDate > versionDate)
        {
          return true;
        }
      }
      return false;
    }

    private void getHistoryItems(ArrayList result, IVSSItem root, bool recursive, long startDate, long endDate)
    {
      // Recursion over subprojects for files;
      // it would be faster to do recursion over subprojects in 
      // the main function.

      int iFileType = (int)VSSItemType.VSSITEM_FILE;

      // A deleted item is reported once, without walking its history.
      if (root.Deleted)
      {
        result.Add(GetMainInfo(root));
        return;
      }

      // For a file, each version in range is reported with the fields GetMainInfo sets. It counts
      // as pinned when the parent's pin table holds "spec to version N" for that version.
      if (root.Type == iFileType)
      {
        Hashtable pinned = GetPinned(root.Parent);

        foreach (
          IVSSVersion ssSubHistory in root.get_Versions(0)
          )
        {
          if (IsValidDate(ssSubHistory, startDate, endDate))
          {
            VSSItem vssSubItem = ssSubHistory.VSSItem;
            string pinAction = vssSubItem.Spec + " to version " + vssSubItem.VersionNumber;

            SCCItem item = GetMainInfo(vssSubItem);

            item.IsPinned = pinned.ContainsKey(pinAction) ? PinState.Pinned : PinState.Unpinned;

            result.Add(item);
          }
        }
      }
      else
      {
        string pinPrefix = "Pinned ";
        string unpinPrefix = "Unpinned ";
        Hashtable toRemove = new Hashtable();
        Hashtable addedLabels = new Hashtable();
        Hashtable pinned = new Hashtable();
        string pinComment = " to version ";
        VSSItem versionItem;
        string versionHash;

        // Only entries about the project itself are reported. The same spec and label pair is
        // reported once, at the first entry for that pair within the date range.
        string projectSpec = root.Spec;
        foreach (
          IVSSVersion ssHistory in root.get_Versions((int)(VSSFlags.VSSFLAG_HISTIGNOREFILES | VSSFlags.VSSFLAG_RECURSNO))
          )
        {
          versionItem = ssHistory.VSSItem;
          if (versionItem.Spec == projectSpec)
          {
            versionHash = versionItem.Spec + "," + ssHistory.Label;

            if (!addedLabels.ContainsKey(versionHash))
            {
              if (IsValidDate(ssHistory, startDate, endDate))
              {
                addedLabels[versionHash] = null;
                SCCItem item = GetMainInfo(versionItem);

                item.Timestamp = ssHistory.Date.ToFileTime();
                item.Action = ssHistory.Action;
                item.Comment = ssHistory.Comment;
                item.Label = ssHistory.Label;
                item.User = ssHistory.Username;

                result.Add(item);
              }
            }
            
            string action = ssHistory.Action;
            if (action.StartsWith(pinPrefix))
            {
              string hash = action.Substring(pinPrefix.Length, action.IndexOf(pinComment) - pinPrefix.Length);

              if (!toRemove.ContainsKey(hash))
              {
                pinned[action.Substring(pinPrefix.Length)] = null;
              }
            }
            else if (action.StartsWith(unpinPrefix))
            {
              toRemove[action.Substring(unpinPrefix.Length)] = null;
            }
          }
        }

        // Without recursion only the project's own entries are reported and its children are not
        // visited.
        if (recursive)
        {
          foreach (
            IVSSItem vssSubItem in root.get_Items(false)
            )
          {
            // Subprojects and deleted items recurse, while live files list every version in range
            // here, with full history fields and pin state from this project's table.
            if (vssSubItem.Type != iFileType ||
              vssSubItem.Deleted)
            {
              getHistoryItems(result, vssSubItem, true, startDate, endDate);
            }
            else
            {
              string pinAction = vssSubItem.Spec + pinComment;

              foreach (
                IVSSVersion ssHistory in vssSubItem.get_Versions(0)
                )
              {
                if (IsValidDate(ssHistory, startDate, endDate))
                {

                  SCCItem item = GetMainInfo(ssHistory.VSSItem);

                  // The key has the form "$/p/f.txt to version 3", matching the keys built from
                  // "Pinned " actions above.
                  item.IsPinned = pinned.ContainsKey(pinAction + ssHistory.VersionNumber) ?
                    PinState.Pinned : PinState.Unpinned;
                  item.Timestamp = ssHistory.Date.ToFileTime();
                  item.Action = ssHistory.Action;
                  item.Comment = ssHistory.Comment;
                  item.Label = ssHistory.Label;
                  item.User = ssHistory.Username;

                  result.Add(item);
                }
              }
            }
          }
        }
      }
    }
    #endregion
  }
}
