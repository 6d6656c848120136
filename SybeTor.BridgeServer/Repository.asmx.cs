using System;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.SessionState;
using System.Web.Services;
using System.Web.Services.Protocols;
using ICSharpCode.SharpZipLib.GZip;
using Microsoft.Web.Services2;
using Microsoft.Web.Services2.Attachments;
using Microsoft.Web.Services2.Dime;
using SybeTor.SCCBridge;
using SybeTor.Utils;

namespace SybeTor.BridgeServer
{
	/// <summary>
	/// Every session-bound method except Login and Ping reads the ISCCBridge instance that Login
	/// stored under the Interface session key, so Login must succeed first in each session; before
	/// that the client is null and the call fails with a logged NullReferenceException. File
	/// contents travel as gzip-compressed DIME attachments and are staged in a fresh temp folder
	/// per call, which is deleted when the call ends.
	/// </summary>
	[WebService(Namespace="http://www.sourcebridge.example/SCCBridge")]
	public class Repository : Microsoft.Web.Services2.WebServicesExtension
	{
		public Repository()
		{
		}

		/// <summary>
		/// Static, so one switch serves every instance; Log writes only at Verbose, and ErrorLog
		/// picks how much detail to write from its level.
		/// </summary>
		public static TraceSwitch traceSwitch;

		/// <summary>
		/// Runs once per application domain before first use; when the TraceLog app setting is
		/// non-empty it replaces every trace listener with a single file listener.
		/// </summary>
		static Repository()
		{
			// Create a trace switch.
			traceSwitch = new TraceSwitch("SCCBridgeTraceSwitch", "Manages trace output");

			string log = System.Configuration.ConfigurationSettings.AppSettings[TraceLog];

			if ((log != null) && (log.Length > 0))
			{
				// Lowercasing first lets the %temp% and %date% tokens match in any case, but it
				// also lowercases the rest of the path; for example "%TEMP%\Bridge_%Date%.log"
				// becomes the temp path followed by "bridge_" plus the dd.MM.yyyy date and ".log".
				log = log.ToLower();

				// Only a leading token is expanded, and the backslash is replaced along with it
				// because GetTempPath already ends with a separator.
				if (log.StartsWith(@"%temp%\"))
				{
					log = log.Replace(@"%temp%\", System.IO.Path.GetTempPath());
				}

				// The date is fixed when the type initializes, so the file name does not change
				// while the process keeps running.
				log = log.Replace("%date%", DateTime.Now.ToString("dd.MM.yyyy"));

				// trace output is buffered!
				Trace.Listeners.Clear();
				// Clearing also removes the default listener, so output goes only to this file;
				// because the writer buffers, Log and ErrorLog flush after every write.
				Trace.Listeners.Add(new TextWriterTraceListener(log));
			}
		}

		/// <summary>
		/// Application-state key for the RSA provider, which is shared by all sessions and is read
		/// both by GetPublicKey and by DecryptString.
		/// </summary>
		const string CryptoServiceProvider = "RSA";
		/// <summary>
		/// App setting that names the ISCCBridge implementation loaded through Type.GetType; a type
		/// outside this assembly must be given with its assembly name.
		/// </summary>
		const string RepositoryType = "RepositoryImpl";
		const string RepositoryPath = "RepositoryPath";
		const string Interface = "Interface";
		/// <summary>
		/// Session key of the queue that OpenList or OpenHistory fills and Fetch drains.
		/// </summary>
		const string EntriesToFetch = "EntriesToFetch";
		/// <summary>
		/// Session key for the user name that Log and ErrorLog show in every line.
		/// </summary>
		const string ConnectedUser = "ConnectedUser";
		const string CompressedAttachmentContentType = "application/x-gzip-compressed";
		const string TraceLog = "TraceLog";

		/// <summary>
		/// Creates one RSA key pair on first call, caches it in application state, and returns its
		/// public half as XML for clients to encrypt Login credentials.
		/// </summary>
		[WebMethod(EnableSession=true, Description="Retrieves RSA public key")]
		public string GetPublicKey()
		{
			HttpApplicationState app = HttpContext.Current.Application;
			RSACryptoServiceProvider key = (RSACryptoServiceProvider)app[CryptoServiceProvider];

			if (key == null)
			{
				try
				{
					CspParameters param =  new CspParameters();
					// Uses the machine-level key store rather than the user-profile store of the
					// process account.
					param.Flags = CspProviderFlags.UseMachineKeyStore;

					key = new RSACryptoServiceProvider(param);

					app[CryptoServiceProvider] = key;
				}
				catch (Exception e)
				{
					ErrorLog(e);

					// empty string = no key
					return String.Empty;
				}
			}
		
			// Passing false leaves the private parameters out of the XML.
			return key.ToXmlString(false);
		}

		/// <summary>
		/// Runs a full login and logout with the given credentials against the configured default
		/// path, then creates and deletes a temp folder, and returns a report; any failure comes
		/// back as exception text rather than a SOAP fault.
		/// </summary>
		[WebMethod(Description="For test purposes only. This method checks whether the logic is configured and working properly or not.")]
		public string Test(string username, string password)
		{
			ISCCBridge client = null;

			try
			{			
				// Calling GetPublicKey here also creates and caches the key if none exists yet.
				string securityKey = (GetPublicKey().Length == 0 ? "no" : "yes");

				string clientType = System.Configuration.ConfigurationSettings.AppSettings[RepositoryType];

				// If the configured name cannot be resolved, GetType returns null, GetConstructor
				// then throws, and the catch below returns that text; the type needs a public
				// parameterless constructor.
				Type clientClass = Type.GetType(clientType);
				ConstructorInfo constructor = clientClass.GetConstructor(System.Type.EmptyTypes);

				client = (ISCCBridge)constructor.Invoke(null);

				string database = System.Configuration.ConfigurationSettings.AppSettings[RepositoryPath];

				client.Login(username, password, database);
				client.Logout();

				// CreateTempFile creates only the folder, not the file, so this checks that the
				// temp directory is writable.
				string temp = CreateTempFile("/test.txt");

				DeleteTempFile(temp);

				String result = "Test passed.\r\n" + 
					" Support cryptography: " + securityKey + ",\r\n" +
					" database path: " + database + ",\r\n" +
					" temp folder: " + System.IO.Path.GetTempPath() + ".";
				Log(result);

				return result;
			}
			catch (Exception e)
			{
				ErrorLog(e);

				return e.ToString();
			}
			finally
			{
				client = null;
			}
		}

		/// <summary>
		/// Ping to maintain HTTP session..
		/// </summary>
		[WebMethod(EnableSession=true, Description="Ping for maintaining of HTTP session")]
		public void Ping()
		{
		}

		/// <summary>
		/// Credentials is base64 text of UTF-8 "user;password;database", RSA-encrypted with the
		/// GetPublicKey key when one is cached; "u;p;" splits into "u", "p" and "" and so uses the
		/// configured RepositoryPath, while fewer than three fields throw IndexOutOfRangeException.
		/// </summary>
		[WebMethod(EnableSession=true, Description="Login to the repository")]
		public long Login(string Credentials)
		{
			try
			{
				string decrypted = DecryptString(Credentials);

				// Splitting on ';' means no field can itself contain a semicolon; fields after the
				// third are ignored.
				string[] buffer = decrypted.Split(';');
				string username = buffer[0];
				string password = buffer[1];
				string database = buffer[2];

				string clientType = System.Configuration.ConfigurationSettings.AppSettings[RepositoryType];

				Type clientClass = Type.GetType(clientType);
				ConstructorInfo constructor = clientClass.GetConstructor(System.Type.EmptyTypes);

				ISCCBridge client = (ISCCBridge)constructor.Invoke(null);

				if (database.Length == 0)
				{
					database = System.Configuration.ConfigurationSettings.AppSettings[RepositoryPath];
				}

				client.Login(username, password, database);

				HttpSessionState session = HttpContext.Current.Session;

				// Later calls in this session use this instance; a second Login replaces it
				// without logging out the previous client.
				session[Interface] = client;
				session[ConnectedUser] = username;

				DateTime utcNow = DateTime.UtcNow;
				// The result is UTC ticks minus local ticks, the negative of the server's UTC
				// offset; on a UTC+2 server local time runs two hours ahead, so the offset is
				// -72,000,000,000 ticks.
				long timeStampOffset = utcNow.Ticks - utcNow.ToLocalTime().Ticks;

				Log("{0} connected to {1}, time offset={2}", username, database, timeStampOffset);

				// return TimeStampOffset
				return timeStampOffset;
			}
			catch (Exception e)
			{
				ErrorLog(e);

				// After logging, the exception reaches the caller as a SOAP fault; every web
				// method below follows this same pattern.
				throw e;
			} 
		}

		[WebMethod(EnableSession=true, Description="Logout, disconnect from the repository")]
		public void Logout()
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				// Logging runs before RemoveAll so ConnectedUser is still in the session and
				// appears in the line prefix.
				Log("Disconnected from {0}", client.Database);

				// The session is emptied before the client logs out, so even if Logout throws, the
				// session no longer holds the client or any pending fetch queue.
				session.RemoveAll();
				client.Logout();
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			} 
		}

		[WebMethod(EnableSession=true, Description="Creates a new project into the repository")]
		public void CreateProject(string path, string comments)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				client.CreateProject(path, comments);

				Log("CreateProject('{0}', '{1}')", path, comments);
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			} 
		}

		/// <summary>
		/// Expects a gzip DIME attachment holding the file; it is decompressed into a temp file
		/// that the client adds, and the returned value is a Windows file time, as the FromFileTime
		/// call in the log shows.
		/// </summary>
		[WebMethod(EnableSession=true, Description="Add a new file to the repository")]
		public long Add(string path, string comments, FileType type)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				string temp = CreateTempFile(path);

				try
				{
					// Both streams are disposed before client.Add runs, so the temp file is
					// complete and closed when the client opens it.
					using (Stream inStream = GetAttachmentStream())
					using (Stream fileStream = new FileStream(temp, FileMode.Create))
					{
						StreamHelper.DoCopy(inStream, fileStream);
					}

					long time = client.Add(path, temp, comments, type);

					Log("Add({0}, {1}, {2}): {3}", 
						path, comments, type, DateTime.FromFileTime(time).ToString("G"));

					return time;
				}
				finally
				{
					// Runs whether or not Add succeeds, and removes the whole GUID folder that
					// CreateTempFile made.
					DeleteTempFile(temp);
				}
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			}
		}

		[WebMethod(EnableSession=true, Description="Delete the specified file or project")]
		public void Delete(string path, bool permanently)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				client.Delete(path, permanently);

				Log("Delete('{0}', {1})", path, permanently);
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			} 
		}

		[WebMethod(EnableSession=true, Description="Recover a previously deleted file or project")]
		public void Recover(string path)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				client.Recover(path);

				Log("Recover('{0}')", path);
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			} 
		}

		/// <summary>
		/// The client writes the checked-out file into the temp path, and AttachFile must read it
		/// before the finally block deletes the folder; the attachment keeps its own in-memory
		/// copy.
		/// </summary>
		[WebMethod(EnableSession=true, Description="Check the specified file out")]
		public long CheckOut(string path, string comment)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				string temp = CreateTempFile(path);

				try
				{
					long time = client.CheckOut(path, temp, comment);
				
					AttachFile(temp);

					Log("CheckOut({0}, {1}): {2}", 
						path, comment, DateTime.FromFileTime(time).ToString("G"));

					return time;
				}
				finally
				{
					DeleteTempFile(temp);
				}
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			} 
		}

		/// <summary>
		/// Makes the same client call as CheckOut but attaches nothing; a temp path is still needed
		/// because the client writes the file there.
		/// </summary>
		[WebMethod(EnableSession=true, Description="Check the specified file out (w/o sending of the file)")]
		public long SilentCheckOut(string path, string comment)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				string temp = CreateTempFile(path);

				try
				{
					long time = client.CheckOut(path, temp, comment);
				
					Log("SilientCheckOut({0}, {1}): {2}", 
						path, comment, DateTime.FromFileTime(time).ToString());

					return time;
				}
				finally
				{
					DeleteTempFile(temp);
				}
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			}
		}

		/// <summary>
		/// Mirrors Add: the attached file is decompressed to a temp path and then handed to the
		/// client.
		/// </summary>
		[WebMethod(EnableSession=true, Description="Check the specified file in")]
		public long CheckIn(string path, string comments)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				string temp = CreateTempFile(path);

				try
				{
					using (Stream inStream = GetAttachmentStream())
					using (Stream fileStream = new FileStream(temp, FileMode.Create))
					{
						StreamHelper.DoCopy(inStream, fileStream);
					}

					long time = client.CheckIn(path, temp, comments);

					Log("CheckIn({0}, {1}): {2}", 
						path, comments, DateTime.FromFileTime(time).ToString());

					return time;
				}
				finally
				{
					DeleteTempFile(temp);
				}
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			}
		}

		/// <summary>
		/// The client writes the repository copy into the temp path, and it is sent back as the
		/// attachment, the same as in CheckOut.
		/// </summary>
		[WebMethod(EnableSession=true, Description="Unchecks the specified file")]
		public long UndoCheckOut(string path)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				string temp = CreateTempFile(path);

				try
				{
					long time = client.UndoCheckOut(path, temp);
				
					AttachFile(temp);

					Log("UndoCheckOut({0}): {1}", 
						path, DateTime.FromFileTime(time).ToString());

					return time;
				}
				finally
				{
					DeleteTempFile(temp);
				}
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			} 
		}

		/// <summary>
		/// Same client call as UndoCheckOut, with the retrieved file discarded along with the temp
		/// folder.
		/// </summary>
		[WebMethod(EnableSession=true, Description="Undo check out the specified file w/o retrieving of the file")]
		public long SilentUndoCheckOut(string path)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				string temp = CreateTempFile(path);

				try
				{
					long time = client.UndoCheckOut(path, temp);
				
					Log("SilentUndoCheckOut({0}): {1}", 
						path, DateTime.FromFileTime(time).ToString());

					return time;
				}
				finally
				{
					DeleteTempFile(temp);
				}
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			} 
		}

		[WebMethod(EnableSession=true, Description="Retrieves the current version of the specified file")]
		public long Get(string path)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				string temp = CreateTempFile(path);

				try
				{
					long time = client.Get(path, temp);

					AttachFile(temp);

					Log("Get({0}): {1}", 
						path, DateTime.FromFileTime(time).ToString());

					return time;
				}
				finally
				{
					DeleteTempFile(temp);
				}
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			} 
		}

		/// <summary>
		/// Builds the whole list at once and stores it as a session queue, replacing any queue from
		/// an earlier OpenList or OpenHistory; the count it returns lets the client page through it
		/// with Fetch.
		/// </summary>
		[WebMethod(EnableSession=true, Description="Quick generataion of the items list")]
		public int OpenList(string path, string version, bool recursive, FilterOptions filter)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				Queue entries = new Queue(client.GetList(path, version, recursive, filter));

				session[EntriesToFetch] = entries;

				return entries.Count;
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			}
		}

		/// <summary>
		/// startDate and endDate are passed to the client unchanged.
		/// </summary>
		[WebMethod(EnableSession=true, Description="Quick generataion of the item history")]
		public int OpenHistory(string path, bool recursive, long startDate, long endDate)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				Queue entries = new Queue(client.GetHistory(path, recursive, startDate, endDate));

				session[EntriesToFetch] = entries;

				return entries.Count;
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			}
		}
		
		/// <summary>
		/// Dequeues up to records items and fills in each one through QueryItemInfo; with 25 items
		/// queued, Fetch(10) returns 10, 10, then 5, and after that an empty array. With no open
		/// queue the count is 0, and a negative records value makes the array allocation throw
		/// OverflowException.
		/// </summary>
		[WebMethod(EnableSession=true, Description="Fetch list of items, created previously with OpenList or OpenHistory method")]
		public SCCItem[] Fetch(int records)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				Queue entries = (Queue)session[EntriesToFetch];

				int count = Math.Min(records, entries == null ? 0 : entries.Count);

				SCCItem[] result = new SCCItem[count];

				for (int i = 0; i < count; i++)
				{
					result[i] = client.QueryItemInfo((SCCItem)entries.Dequeue());
				}

				// removes old content
				SoapContext response = ResponseSoapContext.Current;

				// Clearing attachments means only the item array is sent, and the timestamp gets
				// the same setting that AttachFile uses.
				response.Attachments.Clear();
				response.Security.Timestamp.TtlInSeconds = -1;

				return result;
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			}
		}

		/// <summary>
		/// Same flow as Get, except that the client writes the requested version into the temp
		/// file.
		/// </summary>
		[WebMethod(EnableSession=true, Description="Get the specified version of the file")]
		public long GetVersion(string path, string version)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				string temp = CreateTempFile(path);

				try
				{
					ISCCBridge client = (ISCCBridge)session[Interface];

					long time = client.GetVersion(path, temp, version);

					AttachFile(temp);
			
					Log("GetVersion({0}, {1}): {2}", 
						path, version, DateTime.FromFileTime(time).ToString());

					return time;
				}
				finally
				{
					DeleteTempFile(temp);
				}
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			} 
		}

		[WebMethod(EnableSession=true, Description="Create a label for the specified file or project")]
		public void CreateLabel(string path, string label)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				client.CreateLabel(path, label);

				Log("CreateLabel({0}, {1})", path, label);
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			} 
		}

		[WebMethod(EnableSession=true, Description="Create a branch for the specified file or project")]
		public void Branch(string path, string comments)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				client.Branch(path, comments);

				Log("Branch({0}, {1})", path, comments);
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			} 
		}

		[WebMethod(EnableSession=true, Description="Share the specified item")]
		public void Share(string project, string path, string comments)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				client.Share(project, path, comments);

				Log("Share({0}, {1}, {2})", project, path, comments);
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			} 
		}

		[WebMethod(EnableSession=true, Description="Pin the specified version of the file.")]
		public void Pin(string path, string version)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				client.Pin(path, version);

				Log("Pin({0}, {1})", path, version);
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			} 
		}

		[WebMethod(EnableSession=true, Description="Unpin the specified file")]
		public void Unpin(string path)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				client.Unpin(path);

				Log("Unpin({0})", path);
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			} 
		}

		[WebMethod(EnableSession=true, Description="Move the specified file or project to the new project")]
		public void Move(string path, string project)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				// The client receives project first and path second, the reverse of this method's
				// parameter order.
				client.Move(project, path);

				Log("Move({0}, {1})", path, project);
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			} 
		}

		[WebMethod(EnableSession=true, Description="Checks is there an entry with the specified path into the repository")]
		public bool IsControlled(string path)
		{
			try
			{
				HttpSessionState session = HttpContext.Current.Session;
				ISCCBridge client = (ISCCBridge)session[Interface];

				bool result = client.IsControlled(path);

				Log("IsControlled({0}): {1}", path, result);

				return result;
			}
			catch (Exception e)
			{
				ErrorLog(e);

				throw e;
			} 
		}

		/// <summary>
		/// Reads only the first request attachment; if there is no SOAP context or that attachment
		/// is not DIME, it throws DimeFormatException. The caller disposes the returned
		/// decompressing stream.
		/// </summary>
		private Stream GetAttachmentStream()
		{
			DimeAttachment attachment = 
				RequestSoapContext.Current == null ? 
				null : 
				RequestSoapContext.Current.Attachments[0] as DimeAttachment;

			if (attachment == null)
			{
				throw new DimeFormatException("Attachment not found");
			}

			return new GZipInputStream(attachment.Stream);
		}

		/// <summary>
		/// Compresses the file into an in-memory DIME attachment and makes it the only attachment
		/// on the response, so the file can be deleted right after this returns.
		/// </summary>
		private void AttachFile(string file)
		{
			DimeAttachment attachment = 
				new DimeAttachment(CompressedAttachmentContentType, 
					TypeFormat.MediaType, new MemoryStream());

			using (Stream inStream = new FileStream(file, FileMode.Open))
			{
				GZipOutputStream outStream = new GZipOutputStream(attachment.Stream);

				try
				{
					StreamHelper.DoCopy(inStream, outStream);
				}
				finally
				{
					// Finish writes the gzip trailer without closing the MemoryStream, so the
					// attachment stream stays usable for the response.
					outStream.Finish();
				}
			}

			SoapContext context = ResponseSoapContext.Current;

			// Clearing first drops any attachment set earlier on the response context.
			context.Attachments.Clear();
			context.Attachments.Add(attachment);
			context.Security.Timestamp.TtlInSeconds = -1;
		}

		/// <summary>
		/// Reverses the client-side encoding used by Login; the false argument selects PKCS#1 v1.5
		/// padding rather than OAEP, and when no key is cached the text is only base64-decoded.
		/// </summary>
		private string DecryptString(string Source)
		{
			HttpApplicationState app = HttpContext.Current.Application;
			RSACryptoServiceProvider key = (RSACryptoServiceProvider)app[CryptoServiceProvider];

			byte[] bytValue = 
				key == null ?
				Convert.FromBase64String(Source) :
				key.Decrypt(Convert.FromBase64String(Source), false);

			return Encoding.UTF8.GetString(bytValue);
		}

		/// <summary>
		/// Each call gets a new GUID folder, so concurrent requests with the same file name do not
		/// collide; for example "$/proj/a.cs" maps to "&lt;temp&gt;\&lt;guid&gt;\a.cs", because '/'
		/// also acts as a separator in GetFileName.
		/// </summary>
		private string CreateTempFile(string path)
		{
			string folder = 
				System.IO.Path.Combine(System.IO.Path.GetTempPath(), Guid.NewGuid().ToString());

			System.IO.Directory.CreateDirectory(folder);

			// Checks that the folder really exists after creation, so a failure surfaces here as
			// DirectoryNotFoundException rather than later when the file is written.
			if (System.IO.Directory.Exists(folder) == false)
			{
				throw new DirectoryNotFoundException("Cannot create temporary folder: " + folder);
			}

			return System.IO.Path.Combine(folder, System.IO.Path.GetFileName(path));
		}

		/// <summary>
		/// Deletes the parent folder recursively, so it must only receive paths made by
		/// CreateTempFile; otherwise it would remove an unrelated directory.
		/// </summary>
		private void DeleteTempFile(string TempFile)
		{
			DirectoryInfo di = Directory.GetParent(TempFile);
			di.Delete(true);
		}

		/// <summary>
		/// Writes only at Verbose level, with a timestamp and the session user as prefix; a method
		/// without session support (Test) gets "unknown", and a session with no login shows an
		/// empty user.
		/// </summary>
		private void Log(string format,  params object[] args)
		{
			if (traceSwitch.TraceVerbose)
			{
				HttpSessionState session = HttpContext.Current.Session;
				string user = session == null ? "unknown" : (string) session[ConnectedUser];

				string message = String.Format("[{0}][{1}] {2}\n",
					DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), 
					user,
					String.Format(format, args)
					);

				Trace.WriteLine(message, "INFO");
				Trace.Flush();
			}
		}

		/// <summary>
		/// Does nothing when tracing is Off; Error and Warning levels log only the message, while
		/// Info and Verbose log the full exception text with its stack trace.
		/// </summary>
		private void ErrorLog(Exception e)
		{
			if (traceSwitch.Level == TraceLevel.Off)
			{
				return;
			}

			HttpSessionState session = HttpContext.Current.Session;
			string user = session == null ? "unknown" : (string) session[ConnectedUser];

			string output = null;

			switch (traceSwitch.Level)
			{
				case TraceLevel.Error:
				case TraceLevel.Warning:
				{
					output = e.Message;

					break;
				}
				case TraceLevel.Info:
				case TraceLevel.Verbose:
				{
					output = e.ToString();

					break;
				}
			}

			string message = String.Format("[{0}][{1}] {2}\n",
				DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), 
				user,
				output
				);

			Trace.WriteLine(message, "ERROR");
			Trace.Flush();
		}
	}
}
