/*
 * Loads a small icon for a site's authority, from a disk cache under a "favicons" subfolder or by
 * fetching "/favicon.ico". GetAsync keeps one task per scheme-host-port and reuses it. At most two
 * fetches run at once, and each byte array is checked as PNG or ICO before it is decoded.
 * DisposeAsync stops new requests, cancels work in flight and waits for every stored task before
 * releasing the client, semaphore and token source.
 */
using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;
using WebSiteMonitor.Core;

namespace WebSiteMonitor.App;

/// <summary>View-local, bounded, disk-cached icon loading.</summary>
public sealed class FaviconCache : IAsyncDisposable
{
	/// <summary>
	/// The ending token is linked into every fetch, so cancelling it in StopAsync aborts all
	/// pending waits, reads and downloads.
	/// </summary>
	readonly HttpClient client; readonly string folder; readonly CancellationTokenSource ending = new();
	readonly SemaphoreSlim parallel = new(2); readonly Dictionary<string, Task<System.Windows.Media.ImageSource?>> cached = new();
	/// <summary>
	/// disposal makes repeated DisposeAsync calls share one StopAsync; pruned limits disk pruning
	/// to the first fetch of this instance.
	/// </summary>
	Task? disposal; bool pruned, stopped;
	/// <summary>Creates a restricted HTTP client unless a handler is supplied.</summary>
	public FaviconCache(string directory, HttpMessageHandler? handler = null)
	{
		folder = Path.Combine(directory, "favicons");
		client = new(handler ?? new SocketsHttpHandler { AllowAutoRedirect=false, UseCookies=false, Credentials=null, MaxResponseHeadersLength=16, MaxConnectionsPerServer=2, PooledConnectionLifetime=TimeSpan.FromMinutes(5) })
		{ Timeout=TimeSpan.FromSeconds(5) };
		client.DefaultRequestHeaders.UserAgent.ParseAdd(ProductInfo.UserAgent);
	}
	/// <summary>Limits concurrent network I/O while allowing cached URLs to finish.</summary>
	public Task<System.Windows.Media.ImageSource?> GetAsync(string url)
	{
		// Non-absolute, non-HTTP(S) or user-info URLs, and any request after stopping, get a
		// finished null task that is not cached.
		if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) || uri.Scheme is not ("http" or "https") || uri.UserInfo != "" || stopped) return Task.FromResult<System.Windows.Media.ImageSource?>(null);
		string authority = uri.GetLeftPart(UriPartial.Authority);
		// A null result stays cached too, so a failed authority is not retried for the life of
		// this instance.
		if (!cached.TryGetValue(authority, out Task<System.Windows.Media.ImageSource?>? task))
			cached[authority] = task = FetchAsync(new Uri(authority + "/favicon.ico"));
		return task;
	}
	async Task<System.Windows.Media.ImageSource?> FetchAsync(Uri uri)
	{
		using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ending.Token);
		CancellationToken token = timeout.Token; bool entered = false;
		try
		{
			// The 5-second timeout starts only after a slot is taken, so time spent queued behind
			// other fetches does not count against it.
			await parallel.WaitAsync(token); entered=true;
			timeout.CancelAfter(TimeSpan.FromSeconds(5));
			Directory.CreateDirectory(folder);
			// Files are sorted newest first; index 1000 and beyond, or anything older than 30
			// days, is deleted.
			if (!pruned) { pruned=true; foreach ((FileInfo file,int index) in Directory.EnumerateFiles(folder,"*.bin").Select(p=>new FileInfo(p)).OrderByDescending(f=>f.LastWriteTimeUtc).Select((file,index)=>(file,index)).Where(i=>i.index>=1000 || i.file.LastWriteTimeUtc<DateTime.UtcNow.AddDays(-30))) file.Delete(); }
			// The file name is the hex SHA-256 of the full favicon URL, so each authority maps to
			// one fixed file.
			string path=Path.Combine(folder,Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(uri.AbsoluteUri)))+".bin");
			byte[] data;
			// A cached file is used only if it is under 7 days old and at most 128 KiB; otherwise
			// it is fetched again and overwritten.
			if (File.Exists(path) && File.GetLastWriteTimeUtc(path) >= DateTime.UtcNow.AddDays(-7) && new FileInfo(path).Length <= 131_072) data=await File.ReadAllBytesAsync(path,token);
			else
			{
				using HttpResponseMessage response=await client.GetAsync(uri,HttpCompletionOption.ResponseHeadersRead,token);
				// The declared length is checked first; a missing header falls through to the
				// streaming limit below.
				if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength>131_072) return null;
				await using Stream input=await response.Content.ReadAsStreamAsync(token);
				using MemoryStream memory=new(); byte[] buffer=new byte[8192];
				// The byte count is checked before each write, so a body without a length header
				// still stops past 131,072 bytes.
				while(await input.ReadAsync(buffer,token) is int read and >0) { if(memory.Length+read>131_072) return null; memory.Write(buffer,0,read); }
				data=memory.ToArray(); if(!ValidImage(data)) return null;
				await File.WriteAllBytesAsync(path,data,token);
			}
			// This check covers bytes read from disk, which may be older or altered since they
			// were written.
			if(!ValidImage(data)) return null;
			using MemoryStream stream=new(data); BitmapImage image=new(); image.BeginInit(); image.CacheOption=BitmapCacheOption.OnLoad; image.DecodePixelWidth=16; image.StreamSource=stream; image.EndInit(); image.Freeze(); return image;
		}
		catch(Exception error) when(error is IOException or FormatException or HttpRequestException or OperationCanceledException or NotSupportedException or ArgumentException or System.Runtime.InteropServices.COMException or System.Security.SecurityException) { return null; }
		finally { if(entered) parallel.Release(); }
	}
	/// <summary>Accepts PNG and practically bounded ICO files without OS icon parsing.</summary>
	public static bool ValidImage(byte[] data)
	{
		if(data.Length>131_072) return false;
		if(Png(data)) return true;
		if(data.Length<22 || data[0]!=0 || data[1]!=0 || data[2]!=1 || data[3]!=0) return false;
		// The ICO count must be 1 to 32, with a 16-byte directory entry per image after the 6-byte
		// header.
		int count=BitConverter.ToUInt16(data,4); if(count is <1 or >32 || data.Length<6+16*count) return false;
		// With count 1 the entries end at byte 22, so the image data must start at 22 or later and
		// fit inside the array.
		for(int i=0;i<count;i++){int e=6+i*16;uint size=BitConverter.ToUInt32(data,e+8),offset=BitConverter.ToUInt32(data,e+12);if(offset<6+count*16 || size<24 || offset>data.Length || size>data.Length-offset)return false;Span<byte> image=data.AsSpan((int)offset,(int)size);
			// A non-PNG entry must start with a 40-byte bitmap header, width 1–256, height 2–512
			// (ICO stores double height) and compression 0.
			if(!Png(image) && (image.Length<40 || BitConverter.ToUInt32(image[..4])!=40 || BitConverter.ToInt32(image.Slice(4,4)) is <1 or >256 || BitConverter.ToInt32(image.Slice(8,4)) is <2 or >512 || BitConverter.ToUInt32(image.Slice(16,4))!=0)) return false;}
		return true;
	}
	internal static bool Png(ReadOnlySpan<byte> b)
	{
		ReadOnlySpan<byte> pngSignature=[137,80,78,71,13,10,26,10];
		// Bytes 16 and 20 are the big-endian IHDR width and height, each required to be 1–256.
		return b.Length>=24 && b[..8].SequenceEqual(pngSignature) && System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b.Slice(16,4)) is >0 and <=256 && System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(b.Slice(20,4)) is >0 and <=256;
	}
	/// <summary>Stops new work, returns shared timeout resources, and awaits in-flight I/O.</summary>
	public ValueTask DisposeAsync() => new(disposal??=StopAsync());
	/// <summary>
	/// The fetch tasks catch cancellation and return null, so waiting on them here lets in-flight
	/// I/O end before its resources are disposed.
	/// </summary>
	async Task StopAsync() { stopped=true; ending.Cancel(); await Task.WhenAll(cached.Values); client.Dispose(); parallel.Dispose(); ending.Dispose(); }
}
