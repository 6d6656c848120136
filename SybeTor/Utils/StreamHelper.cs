namespace SybeTor.Utils
{
  using System.IO;
  using System.Security.Cryptography;
  using System.Runtime.InteropServices;

	[ComVisible(false)]
  public class StreamHelper
	{
		#region Constructor
		public StreamHelper()
		{
		}
		#endregion
		
		#region Public methods
		internal const int BUFFER_SIZE = 8*1024;

		/// <summary>
		/// Copies until Read returns 0 and flushes after every block.
		/// </summary>
		public static void DoCopy(Stream Src, Stream Dest)
		{
			int got;
			byte[] buffer = new byte[BUFFER_SIZE];

			while ((got = Src.Read(buffer, 0, BUFFER_SIZE)) > 0 )
			{
				Dest.Write(buffer, 0, got);
				Dest.Flush();
			}
		}
    /// <summary>
    /// Reads both streams in 4 KB blocks, each filled unless its stream ends. It returns true as
    /// soon as the block lengths or any bytes differ, and returns false when both streams end
    /// together.
    /// </summary>
    public static bool IsDifferent(Stream stream1, Stream stream2)
    {
      const int bufferLength = 4*1024;
      byte[] buffer1 = new byte[bufferLength];
      byte[] buffer2 = new byte[bufferLength];

      int len1, len2;
      
      while (true)
      {
        len1 = ReadBlock(stream1, buffer1);
        len2 = ReadBlock(stream2, buffer2);

        if (len1 != len2) return(true);
        if (len1 == 0) break;
      
        for (int i = 0; i < len1; i ++)
        {
          if (buffer1[i] != buffer2[i]) return(true);
        }
      }

      return(false);
    }

    /// <summary>
    /// Reads until the buffer is full or the stream ends, as one Read may return fewer bytes.
    /// </summary>
    private static int ReadBlock(Stream stream, byte[] buffer)
    {
      int len = 0, got;

      while (len < buffer.Length && (got = stream.Read(buffer, len, buffer.Length - len)) > 0)
      {
        len += got;
      }
      return(len);
    }
		#endregion
	}
}
