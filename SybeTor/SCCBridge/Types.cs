/*
 * Defines the file type, filter bits, pin state and item record that callers exchange with
 * ISCCBridge.
 */
namespace SybeTor.SCCBridge
{
  using System;
  using System.Runtime.InteropServices;

  [Serializable]
  [Guid("BE3BA370-5DE6-414b-8E50-6AB682D075DA")]
  public enum FileType : int
  {
    AUTO_DETECT = 0,
    TEXT = 1,
    BINARY = 2
  }

  /// <summary>
  /// Bits combine, and GetList needs FILE or FOLDER for anything to pass: FILE|BINARY (40) lists
  /// files, binary ones included, that are not checked out, shared or deleted.
  /// </summary>
  [Serializable]
  [Guid("F941555F-3B3B-4e40-B00E-EC64351172E7")]
  [Flags]
  public enum FilterOptions : int
  {
    DELETED = 1,
    CHECKED = 2,
    SHARED = 4,
    BINARY = 8,
    PINNED = 16,
    FILE = 32,
    FOLDER = 64
  }

  [Guid("E7C0F53C-83DF-425d-B1C1-507F428E660A")]
  public enum PinState : short
  {
    Unknown = 0,
    Pinned = 1,
    Unpinned = -1
  }

  [Serializable]
  [Guid("B2B67E66-320B-4f35-9EAA-2405F7A47C1B")]
  public struct SCCItem
  {
    public string Name;
    public string Path;
    public string Version;
    /// <summary>
    /// FILETIME from DateTime.ToFileTime; 0 means not read yet, which makes QueryItemInfo look it
    /// up.
    /// </summary>
    public long Timestamp;
    public bool IsFile;
    public bool IsDeleted;
    public bool IsBinary;
    public PinState IsPinned;
    public bool IsShared;
    public bool IsChecked;
    public string CheckedBy;
    public string Label;
    public string Comment;
    public string Action;
    public string User;
  }
}
