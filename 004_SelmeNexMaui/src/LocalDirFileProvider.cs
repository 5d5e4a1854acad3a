/*
 * Serves static files extracted from test package zips through EmbedIO. RefreshFromZip deletes and
 * re-extracts each zip into a folder named after it under the cache directory. It records each
 * lowercased entry name against its extracted path in a static map shared by all instances.
 * HandleRequestAsync and MapUrlPath only serve paths found in that map, so files become reachable
 * only after extraction. Responses take headers from an optional sibling .meta file and a content
 * type from the Accept header, meta file or extension. They may be swapped for a query-specific
 * variant file.
 */
#nullable enable annotations
using EmbedIO;
using EmbedIO.Files;
using EmbedIO.Routing;
using EmbedIO.Utilities;
using Ionic.Crc;
using Ionic.Zip;
using SelmeNex.Domain.Services.Application;
using SelmeNex.Domain.Services.Application.Remote;
using SelmeNex.Maui.App;
using Rxns;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SelmeNex.Maui
{
	// Requires Ionic.Zip (the Nuget package) and EmbedIO 3.x


	/// <summary>
	/// A structure to hold the static content in a ZIP file
	/// (See https://unosquare.github.io/embedio/index.html#/README and https://unosquare.github.io/embedio/api/EmbedIO.Files.DefaultFileProvider.html)
	/// </summary>
	public class LocalDirFileProvider : IFileProvider, IWebModule
	{
		/// <summary>
		/// Static like _cacheDir and _fileCache, so constructing a second provider replaces the
		/// values seen by every instance.
		/// </summary>
		private static string[] _zips;

		protected static string _cacheDir;

		private RouteMatcher _routeMatcher;

		/// <summary>
		/// Keys are entry names relative to their zip, lowercased with forward slashes, and carry
		/// no zip folder prefix.
		/// </summary>
		private static Dictionary<string, string> _fileCache = new Dictionary<string, string>(1000);

		/// <summary>
		/// When set, old folders are kept and no files are written or added to the map, though
		/// folders for entries are still created.
		/// </summary>
		public static bool isDisabled = false;

		public string BaseRoute { get; set; } = "/"; // for when there's no routing you don't want a base path

		public bool IsImmutable { get; } = false;

		public bool IsFinalHandler { get; set; } = true;

		public HttpExceptionHandlerCallback OnHttpException { get; set; } = delegate (IHttpContext context, IHttpException exception)
		{
			Logger.LogDebug($"[{context.Request.Url}] {exception.Message}", exception.StatusCode);
			return Task.CompletedTask;
		};

		private MimeTypeProviderStack mime = new MimeTypeProviderStack();

		public LocalDirFileProvider(string[] zips, string cacheDir)
		{
			_zips = zips;
			_cacheDir = cacheDir;
			// A base route of "/" makes every request path match this module.
			_routeMatcher = RouteMatcher.Parse("/", true);
			if (!Directory.Exists(_cacheDir))
			{
				Directory.CreateDirectory(_cacheDir);
			}
		}

		public virtual void Start(CancellationToken cancellationToken)
		{
			RefreshFromZip(_cacheDir, _zips, cancellationToken).WaitR();
		}

		public ExceptionHandlerCallback OnUnhandledException { get; set; }

		public static void SetCacheDir(string cacheDir)
		{
			_cacheDir = cacheDir;
		}

		/// <summary>
		/// All work happens inside the delegate passed to Rxn.Create. It emits once after each
		/// extracted zip and once more at the end, so three existing zips give four values before
		/// completion. Cancellation throws out partway through a zip.
		/// </summary>
		public static IObservable<Unit> RefreshFromZip(string cacheDir, IEnumerable<string> zips, CancellationToken cancel)
		{
			return Rxn.Create(delegate (IObserver<Unit> o)
			{
				if(isDisabled)
					Logger.LogDebug("DISABLED Cache removal FOR DEBUGGING " + cacheDir);
				else
				Logger.LogDebug("Using CachePath " + cacheDir);
				foreach (string zip in zips)
				{
					// Missing zips are skipped without a signal or update notification.
					if (!File.Exists(zip))
					{
						continue;
					}
					// For example, "/data/testpackage.zip" is extracted under
					// "<cacheDir>/testpackage".
					var destDir = WithCacheDir(cacheDir, GetFolderFromZipName(zip));

					// Deleting first drops files that are absent from the new package, so stale
					// assets cannot still be served.
					if(!isDisabled)
					{
						if (Directory.Exists(destDir))
						{
							Directory.Delete(destDir, recursive: true);
						}
					}
					

					// The sharing flags let other code read, write or delete the zip while it is
					// being extracted.
					using (FileStream readStream = File.Open(zip, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write))
					{
						ReadOptions options = new ReadOptions();
						options.Encoding = Encoding.UTF8;
						using (ZipFile zipFile = ZipFile.Read(readStream, options))
						{
							foreach (ZipEntry entry in zipFile.Entries)
							{
								cancel.ThrowIfCancellationRequested();

								// Paths on disk are lowercased too, matching the lowercased keys
								// used for request lookup.
								var assetDest = WithCacheDir(destDir, entry.FileName.FixPathForPlatform().ToLower());

								// Rejects entries whose names, such as "../x", resolve outside the
								// package folder.
								if (!IsInsideFolder(destDir, assetDest))
								{
									Logger.LogDebug("Skipping package entry outside of " + destDir + ": " + entry.FileName);
									continue;
								}

								var destinationDir = new FileInfo(assetDest).DirectoryName;
								if (!Directory.Exists(destinationDir))
								{
									Directory.CreateDirectory(destinationDir);
								}
								// Directory entries need nothing beyond the folder creation above.
								if (!isDisabled && !entry.IsDirectory)
								{
									using (CrcCalculatorStream zipStream = entry.OpenReader())
									{
										using (FileStream writeStream = File.Open(assetDest, FileMode.Create, FileAccess.Write, FileShare.Delete | FileShare.Read | FileShare.Write))
										{
											zipStream.CopyTo(writeStream);
										}

										// A request for "/app/index.html" finds entry
										// "app/index.html" whichever zip it came from.
										_fileCache.AddOrReplace(entry.FileName.ToLower().Replace('\\', '/'), assetDest);
									}
								}								
							}
						}
					}
					o.OnNext(Unit.Default);
					// Notifies the server factory after each extracted zip, not once per refresh.
					EmbedIOWebServerFactory.OnTestPackageUpdated.Invoke();
				}
				o.OnNext(Unit.Default);
				o.OnCompleted();
				return Disposable.Empty;
			});
		}

		private static string GetFolderFromZipName(string zip)
		{
			return Path.GetFileNameWithoutExtension(zip);
		}

		private static bool IsInsideFolder(string folder, string path)
		{
			// The trailing separator stops a sibling such as "pkg2" from counting as inside "pkg";
			// the ordinal comparison is case-sensitive.
			var root = Path.GetFullPath(folder);
			if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()) && !root.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
			{
				root += Path.DirectorySeparatorChar;
			}
			var full = Path.GetFullPath(path);
			return full.StartsWith(root, StringComparison.Ordinal);
		}

		protected string WithCacheDir(string asset)
		{
			// Keeps only the last path segment of asset, dropping any folders in it.
			return WithCacheDir(_cacheDir, new FileInfo(asset).Name);
		}

		public static string WithCacheDir(string cache, string asset)
		{
			return Path.Combine(cache, asset).FixPathForPlatform();
		}

		public RouteMatch MatchUrlPath(string urlPath)
		{
			return _routeMatcher.Match(urlPath);
		}

		/// <summary>
		/// Looks up the requested file among the extracted package files and writes it
		/// to the response, adding any headers held in its meta file. Requests that
		/// cannot be mapped to a file are marked handled without a body.
		/// </summary>
		/// <param name="context">The HTTP context.</param>
		/// <returns>A completed task once the response has been written.</returns>
		public Task HandleRequestAsync(IHttpContext context)
		{

			// API and source-map requests are marked handled with no body, so no file is served
			// for them.
			if (context.RequestedPath.Contains("replayApi/") || context.RequestedPath.Contains(".map")) 
			{
				context.SetHandled();
				return Task.CompletedTask;
			}

			var resource = MapUrlPath(context.RequestedPath, mime);
			if (resource == null || resource.IsDirectory)
			{
				context.SetHandled();
				return Task.CompletedTask;
			}
			ZipFilesProvider.MetaFileInfo metaFile = null;
			context.Response.Headers.Add("Access-Control-Allow-Origin", "*");
			// Only "%20" is unescaped, so other percent-encoded characters will not match a map
			// key.
			var key = context.RequestedPath.TrimStart('/').Replace("%20", " ").ToLower();
			
			//there is a bug caused by how iOS lowercases the complete filepath
			if(!_fileCache.ContainsKey(key))
				return Task.CompletedTask;
		
			var path = _fileCache[key];

			// Only extension-less names look for a .meta file. A missing one is ignored, any other
			// failure is logged, and in that case "/connect" requests are given a JSON content
			// type.
			if (!resource.Name.Contains("."))
			{
				try
				{
					metaFile = GetMetaFile(path);
					if (metaFile != null)
					{
						foreach (KeyValuePair<string, string> header in metaFile.Headers)
						{
							context.Response.Headers.Add(header.Key, header.Value);
						}
					}
				}
				catch (FileNotFoundException) { }
				catch (Exception e) {
					Logger.LogDebug($"{context.RequestedPath} -> {e}", "CORRUPT META");

					if (context.RequestedPath.Contains("/connect"))
					{
						context.Response.Headers.Add("Content-Type", "application/json");
					}
						
				}					
			}
			// Header checks run in order: meta-file headers first, then these Accept-based types,
			// and only if no Content-Type header exists yet, the fallback below.
			if(context.Request.Headers.ContainsKey("Accept") 
			   && context.Request.Headers["Accept"].Contains("application/javascript"))
				context.Response.Headers.Add("Content-Type", "application/javascript");
			if(context.Request.Headers.ContainsKey("Accept") 
			   && context.Request.Headers["Accept"].Contains("application/json"))
				context.Response.ContentType = "application/json";


			// Any path containing ".js", so ".json" as well, falls back to JavaScript; other files
			// get the MIME type of their extension.
			if (!context.Response.Headers.ContainsKey("Content-Type"))
			{
				if (context.RequestedPath.Contains(".js"))
				{
					context.Response.ContentType = "application/javascript";
					context.Response.Headers.Add("Content-Type", "application/javascript");
				}
				else
				{
					context.Response.Headers.Add("Content-Type", resource.ContentType);
				}
				
			}

			if (metaFile?.Queries?.Count > 0)
			{
				
				
				string querystring = context.Request.QueryString.ToString();
				
				// Each query variant is a sibling file named "<path>.<value>"; for "?a=1" mapped
				// to "v1", "data" is served from "data.v1". A query string that is not listed
				// serves the file itself.
				if (metaFile.Queries.TryGetValue(querystring, out var variant))
					path = path + "." + variant;
			}
			using (System.IO.Stream file = OpenFile(path))
			{
				// Chunked transfer is used because no Content-Length is set; the copy buffer is
				// 4096*20 = 81920 bytes.
				context.Response.SendChunked = true;
				file.CopyTo(context.Response.OutputStream, 4096*20);
			}
			context.SetHandled();
			return Task.CompletedTask;
			
		}

		public static ZipFilesProvider.MetaFileInfo GetMetaFile(string file)
		{

			var filestream = System.IO.File.Open(file + ".meta", System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite, System.IO.FileShare.Delete | System.IO.FileShare.Read | System.IO.FileShare.Write);
			if (filestream == null)
				return null;

			using (var reader = new StreamReader(filestream))
			{

				return reader.ReadToEndAsync().Result.FromJson<ZipFilesProvider.MetaFileInfo>();
			}
			
		}

		public MappedResourceInfo MapUrlPath(string path, IMimeTypeProvider mimeTypeProvider)
		{
			try
			{
				// For example, "/App/My%20File.js" becomes key "app/my file.js"; unmatched paths
				// and lookup errors return null.
				var assetPath = path.TrimStart('/').Replace("%20", " ").ToLower();

				if (_fileCache.ContainsKey(assetPath))
				{
					var fileInfo = new FileInfo(_fileCache[assetPath]);
					return MappedResourceInfo.ForFile(fileInfo.FullName, fileInfo.Name, fileInfo.LastWriteTime, fileInfo.Length,
						mimeTypeProvider.GetMimeType(fileInfo.Extension));
				}
			}
			catch (Exception e)
			{
				Logger.LogError("error while looking up files", e);
			}

			return null;
		}

		protected IEnumerable<string?> GetAllZipFolders()
		{
			// Each top-level folder under the cache directory holds one extracted zip and carries
			// the zip's name.
			return Directory.GetDirectories(_cacheDir, "*.*", SearchOption.TopDirectoryOnly)
				.Select(d => new DirectoryInfo(d).Name);
		}

		/// <summary>
		/// IOS devices will have lost the case sensitivity when they download the files and Zips do not
		/// remove the case, so you have to search the files for a case insensitive match
		/// </summary>
		/// <param name="localPath">The local path with the original casing</param>
		private MappedResourceInfo? CaseInsentiveGet(string localPath, IMimeTypeProvider mimeTypeProvider)
		{
			if (localPath.ToLower().Equals(localPath.ToLower())) return null;

			//OK we have to go and look for a lower case folder version
			var folder = new FileInfo(localPath).Directory?.ToString();

			var match = Directory.GetFileSystemEntries(folder, "*.*", SearchOption.TopDirectoryOnly)
				.FirstOrDefault(d => d.BasicallyEquals(localPath));

			if (!match.IsNullOrWhitespace())
			{
				return MapUrlPath(match, mimeTypeProvider);
			}

			return null;
		}

		/// <summary>
		/// Opens a file.
		/// </summary>
		/// <param name="path">The path.</param>
		/// <returns>
		/// The opened stream.
		/// </returns>
		public Stream OpenFile(string path)
		{
			// The sharing flags let RefreshFromZip delete or rewrite a file while a response is
			// still reading it.
			return File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Delete | FileShare.Read | FileShare.Write);
		}

		public IEnumerable<MappedResourceInfo> GetDirectoryEntries(string path, IMimeTypeProvider mimeTypeProvider)
		{
			// Each file's full path goes to MapUrlPath, which returns null for any path that is
			// not a map key.
			var localPath = WithCacheDir(path);

			return Directory.GetFiles(localPath).Select(f => MapUrlPath(f, mimeTypeProvider));
		}

		private string NameOf(string path)
		{
			// For example, "a/b/c.min.js" gives "c".
			return path.Split("/").Last().Split(".").First();
		}

		public event Action<string> ResourceChanged;
	}

	public static class FsExt
	{
		/// <summary>
		/// Converts to forward slashes on every platform.
		/// </summary>
		public static string FixPathForPlatform(this string thePath)
		{
			return thePath.Replace('\\', '/');
		}
	}

	

}
