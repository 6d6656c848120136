// A stand-in for SourceSafe's automation library (SourceSafeTypeLib), which needs Windows and is
// served by no registry. It holds only the members that SCCBridge calls. Each database lives in
// memory for the life of the process, shared by every VSSDatabase opened on the same srcsafe.ini.
namespace SourceSafeTypeLib
{
  using System;
  using System.Collections;
  using System.IO;

  public enum VSSItemType
  {
    VSSITEM_PROJECT = 0,
    VSSITEM_FILE = 1
  }

  [Flags]
  public enum VSSFlags
  {
    VSSFLAG_BINTEST = 1,
    VSSFLAG_BINBINARY = 2,
    VSSFLAG_BINTEXT = 4,
    VSSFLAG_RECURSNO = 8,
    VSSFLAG_HISTIGNOREFILES = 16
  }

  public interface IVSSCheckout
  {
    string Username { get; }
  }

  public interface IVSSVersion
  {
    int VersionNumber { get; }
    VSSItem VSSItem { get; }
    string Action { get; }
    string Comment { get; }
    string Username { get; }
    DateTime Date { get; }
    string Label { get; }
  }

  public interface IVSSItems : IEnumerable
  {
    int Count { get; }
  }

  public interface IVSSItem
  {
    string Name { get; }
    string Spec { get; }
    int Type { get; }
    VSSItem Parent { get; }
    int VersionNumber { get; }
    bool Deleted { get; }
    bool Binary { get; }
    int IsCheckedOut { get; }
    IEnumerable Checkouts { get; }
    IVSSItems Links { get; }
    IVSSItems get_Items(bool IncludeDeleted);
    IEnumerable get_Versions(int Flags);
    VSSItem get_Version(object Version);
    void Get(ref string Local, int Flags);
    void Checkout(string Comment, string Local, int Flags);
  }

  public class VSSDatabase
  {
    static readonly Hashtable databases = new Hashtable();
    internal Node root;
    internal string user;
    string ini;

    /// <summary>
    /// The password is ignored here, unlike SourceSafe, which refuses to open a database when the
    /// password is wrong.
    /// </summary>
    public void Open(string SrcSafeIni, string Username, string Password)
    {
      if (!File.Exists(SrcSafeIni))
        throw new FileNotFoundException("No SourceSafe database at " + SrcSafeIni, SrcSafeIni);

      string key = Path.GetFullPath(SrcSafeIni);
      lock (databases)
      {
        root = (Node)databases[key];
        if (root == null)
        {
          root = new Node("", null, new Body(), true);
          databases[key] = root;
        }
      }
      ini = SrcSafeIni;
      user = Username;
    }

    public string SrcSafeIni { get { return ini; } }

    // The stand-in keeps no rights: every user may do everything.
    public bool ProjectRightsEnabled { get { return false; } }

    public VSSUser get_User(string Name) { return new VSSUser(); }

    /// <summary>
    /// Throws when no item matches: live items when Deleted is false, deleted ones when it is true.
    /// </summary>
    public VSSItem get_VSSItem(string Spec, bool Deleted)
    {
      string[] names = Spec.Substring(2).Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
      Node node = Spec.StartsWith("$/") ? root : null;

      for (int i = 0; node != null && i < names.Length; i++)
      {
        node = node.Child(names[i], Deleted && i == names.Length - 1);
      }
      if (node == null)
        throw new FileNotFoundException("No item matches " + Spec, Spec);
      return new VSSItem(this, node, 0);
    }
  }

  public class VSSUser
  {
    /// <summary>
    /// Here every project and every user get the same fixed rights, unlike SourceSafe, which
    /// returns the rights set for that user on that project.
    /// </summary>
    public int get_ProjectRights(string Project) { return 15; }
  }

  /// <summary>
  /// What the links of one file share (its versions, checkouts and kind), or a project's history.
  /// </summary>
  class Body
  {
    public ArrayList Versions = new ArrayList();
    public ArrayList Links = new ArrayList();
    public ArrayList Checkouts = new ArrayList();
    public bool Binary;
  }

  /// <summary>
  /// A project, or one link of a file in a project.
  /// </summary>
  class Node
  {
    public string Name;
    public Node Parent;
    public Body Body;
    public ArrayList Children;
    public bool Deleted;
    public int Pin;

    public Node(string name, Node parent, Body body, bool project)
    {
      Name = name;
      Parent = parent;
      Body = body;
      Children = project ? new ArrayList() : null;
      body.Links.Add(this);
      if (parent != null) parent.Children.Add(this);
    }

    public string Spec
    {
      get { return Parent == null ? "$/" : Parent.Spec.TrimEnd('/') + "/" + Name; }
    }

    public Node Child(string name, bool deleted)
    {
      if (Children != null)
        foreach (Node child in Children)
          if (child.Name == name && child.Deleted == deleted) return child;
      return null;
    }
  }

  class Entry
  {
    public byte[] Data;
    public string Action, Comment, User, Label;
    public DateTime Date = DateTime.Now;
  }

  class Version : IVSSVersion
  {
    readonly VSSItem item;
    readonly Entry entry;

    public Version(VSSItem item, Entry entry) { this.item = item; this.entry = entry; }
    public int VersionNumber { get { return item.VersionNumber; } }
    public VSSItem VSSItem { get { return item; } }
    public string Action { get { return entry.Action; } }
    public string Comment { get { return entry.Comment; } }
    public string Username { get { return entry.User; } }
    public DateTime Date { get { return entry.Date; } }
    public string Label { get { return entry.Label; } }
  }

  class Checkout : IVSSCheckout
  {
    public Checkout(string user) { Username = user; }
    public string Username { get; private set; }
  }

  class Items : ArrayList, IVSSItems
  {
  }

  /// <summary>
  /// An item as reached through one project, at one version (0: the latest).
  /// </summary>
  public class VSSItem : IVSSItem
  {
    readonly VSSDatabase db;
    readonly Node node;
    readonly int version;

    internal VSSItem(VSSDatabase db, Node node, int version)
    {
      this.db = db;
      this.node = node;
      this.version = version;
    }

    public string Name { get { return node.Name; } }
    public string Spec { get { return node.Spec; } }
    public int Type { get { return (int)(node.Children == null ? VSSItemType.VSSITEM_FILE : VSSItemType.VSSITEM_PROJECT); } }
    public VSSItem Parent { get { return node.Parent == null ? null : new VSSItem(db, node.Parent, 0); } }
    public int VersionNumber { get { return version > 0 ? version : node.Body.Versions.Count; } }
    public bool Binary { get { return node.Body.Binary; } }
    public int IsCheckedOut { get { return node.Body.Checkouts.Count == 0 ? 0 : 1; } }
    public IEnumerable Checkouts { get { return node.Body.Checkouts; } }
    public string LocalSpec { get; set; }

    public bool Deleted
    {
      get { return node.Deleted; }
      set
      {
        if (node.Deleted == value) return;
        node.Deleted = value;
        Record(node.Parent, (value ? "Deleted " : "Recovered ") + node.Name, "");
      }
    }

    public IVSSItems Links
    {
      get
      {
        Items links = new Items();
        foreach (Node link in node.Body.Links) links.Add(new VSSItem(db, link, 0));
        return links;
      }
    }

    public IVSSItems get_Items(bool IncludeDeleted)
    {
      Items items = new Items();
      foreach (Node child in node.Children)
        if (IncludeDeleted || !child.Deleted) items.Add(new VSSItem(db, child, child.Pin));
      return items;
    }

    /// <summary>
    /// The history, newest first. A project's history holds the changes to its children too.
    /// </summary>
    public IEnumerable get_Versions(int Flags)
    {
      ArrayList versions = new ArrayList();
      for (int i = node.Body.Versions.Count; i > 0; i--)
        versions.Add(new Version(new VSSItem(db, node, i), (Entry)node.Body.Versions[i - 1]));
      return versions;
    }

    /// <summary>
    /// Version is a version number (0: the latest) or a label; null when there is no such version.
    /// </summary>
    public VSSItem get_Version(object Version)
    {
      int number;
      if (Version is int)
        number = (int)Version;
      else if (!int.TryParse(Convert.ToString(Version), out number))
      {
        number = node.Body.Versions.Count;
        while (number > 0 && ((Entry)node.Body.Versions[number - 1]).Label != (string)Version) number--;
        if (number == 0) return null;
      }

      if (number < 0 || number > node.Body.Versions.Count) return null;
      return new VSSItem(db, node, number);
    }

    public void Get(ref string Local, int Flags)
    {
      File.WriteAllBytes(Local, ((Entry)node.Body.Versions[VersionNumber - 1]).Data);
    }

    public VSSItem Add(string Local, string Comment, int Flags)
    {
      byte[] data = File.ReadAllBytes(Local);
      Body body = new Body();
      body.Binary = (Flags & (int)VSSFlags.VSSFLAG_BINBINARY) != 0 ||
        ((Flags & (int)VSSFlags.VSSFLAG_BINTEST) != 0 && Array.IndexOf(data, (byte)0) >= 0);

      Node file = Attach(Path.GetFileName(Local), body, false);
      Write(body, data, "Added", Comment, null);
      Record(node, "Added " + file.Name, Comment);
      return new VSSItem(db, file, 0);
    }

    public VSSItem NewSubproject(string Name, string Comment)
    {
      Node project = Attach(Name, new Body(), true);
      Write(project.Body, null, "Created", Comment, null);
      Record(node, "Added " + Name, Comment);
      return new VSSItem(db, project, 0);
    }

    public void Destroy()
    {
      node.Parent.Children.Remove(node);
      node.Body.Links.Remove(node);
      Record(node.Parent, "Destroyed " + node.Name, "");
    }

    public void Checkout(string Comment, string Local, int Flags)
    {
      node.Body.Checkouts.Add(new Checkout(db.user));
      File.WriteAllBytes(Local, Latest());
    }

    public void Checkin(string Comment, string Local, int Flags)
    {
      Write(node.Body, File.ReadAllBytes(Local), "Checked in", Comment, null);
      EndCheckout();
    }

    public void UndoCheckout(string Local, int Flags)
    {
      EndCheckout();
      File.WriteAllBytes(Local, Latest());
    }

    public void Label(string Label, string Comment)
    {
      Write(node.Body, Latest(), "Labeled " + Label, Comment, Label);
    }

    public void Branch(string Comment, int Flags)
    {
      Body copy = new Body();
      copy.Versions.AddRange(node.Body.Versions);
      copy.Binary = node.Body.Binary;
      copy.Links.Add(node);
      node.Body.Links.Remove(node);
      node.Body = copy;
      Write(copy, Latest(), "Branched", Comment, null);
    }

    /// <summary>
    /// Links the file into this project. Where it is linked here already, a version above 0 pins
    /// that link at the version and the latest one unpins it.
    /// </summary>
    public void Share(VSSItem Item, string Comment, int Flags)
    {
      foreach (Node child in node.Children)
      {
        if (child.Body == Item.node.Body && !child.Deleted)
        {
          child.Pin = Item.version;
          Record(node, Item.version > 0 ? "Pinned " + child.Spec + " to version " + Item.version : "Unpinned " + child.Spec, Comment);
          return;
        }
      }
      Attach(Item.Name, Item.node.Body, false);
      Record(node, "Shared " + Item.Spec, Comment);
    }

    public void Move(VSSItem Project)
    {
      string action = "Moved " + Spec + " to " + Project.Spec;
      Record(node.Parent, action, "");
      node.Parent.Children.Remove(node);
      node.Parent = Project.node;
      Project.node.Children.Add(node);
      Record(node.Parent, action, "");
    }

    Node Attach(string name, Body body, bool project)
    {
      if (node.Child(name, false) != null)
        throw new IOException(name + " already exists in " + Spec);
      return new Node(name, node, body, project);
    }

    byte[] Latest()
    {
      return node.Body.Versions.Count == 0 ? null : ((Entry)node.Body.Versions[node.Body.Versions.Count - 1]).Data;
    }

    void EndCheckout()
    {
      foreach (Checkout checkout in node.Body.Checkouts)
      {
        if (checkout.Username == db.user)
        {
          node.Body.Checkouts.Remove(checkout);
          return;
        }
      }
    }

    void Record(Node project, string action, string comment)
    {
      Write(project.Body, null, action, comment, null);
    }

    void Write(Body body, byte[] data, string action, string comment, string label)
    {
      Entry entry = new Entry();
      entry.Data = data;
      entry.Action = action;
      entry.Comment = comment;
      entry.User = db.user;
      entry.Label = label;
      body.Versions.Add(entry);
    }
  }
}
