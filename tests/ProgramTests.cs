/*
 * Runs the DeltaUpdate program through dotnet as a child process and checks its trimmed standard
 * output and exit code for creating and checking signatures, sizing an update and downloading one.
 * Each test works in its own temporary directory, which Dispose deletes. Most tests start from
 * NewAndOld, which writes a new file and a changed old copy and signs the new one. The download
 * tests serve the new file over local HTTP and then compare the rebuilt old file byte for byte.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Xunit;

namespace DeltaUpdate.Tests;

// Runs the built program as a child process, the way a user runs it.
public class ProgramTests : IDisposable
{
    // The '=' in every path checks that a parameter's value is only split off at its first '='.
    private readonly string _dir = Directory.CreateTempSubdirectory("deltaupdate=").FullName;

    /// <summary>
    /// The recursive delete removes the files, signatures and www folder that each test leaves
    /// behind.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    private static (int ExitCode, string Output) Run(params string[] args)
    {
        // Only standard output is redirected, because every assertion reads the program's message
        // from it.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "DeltaUpdate.dll"));
        foreach (var arg in args)
        {
            start.ArgumentList.Add(arg);
        }
        using var process = Process.Start(start)!;
        // Reading to the end before WaitForExit keeps a full output pipe from blocking the child
        // process.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Trim());
    }

    private string Write(string name, byte[] data)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    private static byte[] RandomBytes(int count, int seed)
    {
        var data = new byte[count];
        new Random(seed).NextBytes(data);
        return data;
    }

    // new.bin: 100,000 random bytes; old.bin: 800 bytes inserted at 30,000, the 5,000 bytes from 60,000 replaced
    private (string NewFile, string OldFile, string Signature) NewAndOld()
    {
        var data = RandomBytes(100000, 1);
        // The old file becomes 100,800 bytes, and everything from new offset 30,000 onward sits
        // 800 bytes later.
        var old = data.Take(30000).Concat(RandomBytes(800, 2)).Concat(data.Skip(30000)).ToArray();
        // Overwrites old offsets 60,000 to 64,999, which hold new bytes 59,200 to 64,199 after the
        // shift.
        RandomBytes(5000, 3).CopyTo(old, 60000);
        var newFile = Write("new.bin", data);
        // The signature is written beside its input as new.bin.dus, which is the path returned
        // last.
        Assert.Equal("No Errors", Run("-createsignature", "-pathtooriginalfile=" + newFile).Output);
        return (newFile, Write("old.bin", old), newFile + ".dus");
    }

    [Fact]
    public void CreateSignatureWritesLengthMd5AndChunkSums()
    {
        var (newFile, _, signature) = NewAndOld();
        var data = File.ReadAllBytes(newFile);
        var dus = File.ReadAllBytes(signature);

        // 100,000 bytes split into 8,192-byte chunks gives 13 chunks (12 full chunks and one of
        // 1,696 bytes), so the file has 28 header bytes, 13 four-byte sums and 13 sixteen-byte
        // entries.
        Assert.Equal(28 + 13 * 4 + 13 * 16, dus.Length);
        Assert.Equal(100000, BitConverter.ToInt32(dus, 0));
        Assert.Equal(MD5.HashData(data), dus[4..20]);
        Assert.Equal(13, BitConverter.ToInt32(dus, 24));
        // The first chunk's sum is the int total of each byte squared over bytes 0 to 8,191.
        Assert.Equal(data.Take(8192).Sum(b => b * b), BitConverter.ToInt32(dus, 28));
    }

    [Fact]
    public void CheckSignatureAcceptsSignedFileAndRefusesChangedOnes()
    {
        var (newFile, oldFile, signature) = NewAndOld();
        Assert.Equal((0, "No Errors"), Run("-checksignature", "-pathtosignature=" + signature, "-pathtooriginalfile=" + newFile));
        // The old file is 800 bytes longer, and the refusal comes with exit code 13.
        Assert.Equal((13, "Error: invalid Signature"), Run("-checksignature", "-pathtosignature=" + signature, "-pathtooriginalfile=" + oldFile));

        var sameLength = File.ReadAllBytes(newFile);
        // Flipping one bit keeps the length at 100,000, so this refusal has to come from the
        // content check.
        sameLength[50000] ^= 1;
        var changed = Write("changed.bin", sameLength);
        Assert.Equal((13, "Error: invalid Signature"), Run("-checksignature", "-pathtosignature=" + signature, "-pathtooriginalfile=" + changed));
    }

    [Fact]
    public void BadParametersAreRefused()
    {
        var (newFile, oldFile, signature) = NewAndOld();
        var spaced = Write("with space.bin", File.ReadAllBytes(newFile));

        Assert.Equal("Error: Wrong Parameters", Run("-createsignature").Output);
        // The path is identical to a valid one except for the space in the file name, and it is
        // still refused.
        Assert.Equal("Error: Wrong Parameters", Run("-createsignature", "-pathtooriginalfile=" + spaced).Output);
        Assert.Equal("Error: Wrong Parameters", Run("-checksignature", "-pathtosignature=" + signature, "-pathtooriginalfile=" + Path.Combine(_dir, "missing.bin")).Output);
        // Passing the signature file itself as the original gives a parameter error, not an
        // invalid signature.
        Assert.Equal("Error: Wrong Parameters", Run("-checksignature", "-pathtosignature=" + signature, "-pathtooriginalfile=" + signature).Output);
        // An ftp URL is refused as a wrong parameter.
        Assert.Equal("Error: Wrong Parameters", Run("-downloadfile", "-pathtooldfile=" + oldFile, "-pathtosignature=" + signature, "-urltonewfile=ftp://127.0.0.1/new.bin").Output);
    }

    [Fact]
    public void GetDownloadSizeCountsOnlyChangedChunks()
    {
        var (_, oldFile, signature) = NewAndOld();
        // 24,576 is three 8,192-byte chunks; the insertion and the replaced block fall in new
        // chunks 3 and 7.
        Assert.Equal("Updatesize: 24576 Bytes", Run("-getdownloadsize", "-pathtooldfile=" + oldFile, "-pathtosignature=" + signature).Output);

        // 1 MiB of random bytes is exactly 128 chunks, and the old copy is byte-identical to it.
        var big = Write("big.bin", RandomBytes(1048576, 4));
        var bigOld = Write("bigold.bin", File.ReadAllBytes(big));
        Run("-createsignature", "-pathtooriginalfile=" + big);
        Assert.Equal("Updatesize: 0 Bytes", Run("-getdownloadsize", "-pathtooldfile=" + bigOld, "-pathtosignature=" + big + ".dus").Output);
        // With -withfullmd5confirmation, an identical file reports No Update Needed instead of a
        // zero size.
        Assert.Equal("No Update Needed", Run("-getdownloadsize", "-pathtooldfile=" + bigOld, "-pathtosignature=" + big + ".dus", "-withfullmd5confirmation").Output);
    }

    [Fact]
    public void DownloadFileRebuildsOldFileFromHttpServer()
    {
        var (newFile, oldFile, signature) = NewAndOld();
        var www = Directory.CreateDirectory(Path.Combine(_dir, "www")).FullName;
        File.Copy(newFile, Path.Combine(www, "new.bin"));
        var port = FreePort();
        // busybox httpd serves the www folder in the foreground (-f) on the free loopback port, so
        // this test needs busybox on PATH.
        using var server = Process.Start("busybox", ["httpd", "-f", "-p", "127.0.0.1:" + port, "-h", www]);
        try
        {
            WaitForPort(port);
            var url = "-urltonewfile=http://127.0.0.1:" + port + "/new.bin";

            var result = Run("-downloadfile", "-pathtooldfile=" + oldFile, "-pathtosignature=" + signature, url, "-withfullmd5confirmation");
            // Exit code 0 with a total of 24,576 bytes, the same size that the size query reports
            // for this pair.
            Assert.Equal((0, "Downloaded: 0 of 24576 Bytes"), result);
            // The old file is rebuilt in place and must now equal new.bin exactly.
            Assert.Equal(File.ReadAllBytes(newFile), File.ReadAllBytes(oldFile));

            // A second run against the now-identical file reports No Update Needed with exit code
            // 13.
            Assert.Equal((13, "No Update Needed"), Run("-downloadfile", "-pathtooldfile=" + oldFile, "-pathtosignature=" + signature, url, "-withfullmd5confirmation"));
        }
        finally
        {
            // Killing the server in finally stops it even when an assertion fails.
            server.Kill();
        }
    }

    [Fact]
    public void DownloadFileRetriesABadRangeAndKeepsTheUrlQuery()
    {
        var data = RandomBytes(6 * 8192, 5);
        var old = (byte[])data.Clone();
        // Of the six chunks, the old copy differs from the new file in chunk 1 and in chunks 3 and
        // 4 (offsets 24,576 to 40,959).
        RandomBytes(8192, 6).CopyTo(old, 8192);
        RandomBytes(16384, 7).CopyTo(old, 24576);
        var newFile = Write("new.bin", data);
        var oldFile = Write("old.bin", old);
        Run("-createsignature", "-pathtooriginalfile=" + newFile);

        // Answers Range requests for new.bin; the first answer for chunk 1 comes back with one byte flipped.
        var port = FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        var requests = new List<string>();
        _ = Task.Run(() =>
        {
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                var range = context.Request.Headers["Range"]!;
                // Each request is recorded as its raw URL plus its Range header, so the test can
                // assert the query string and the order of ranges.
                requests.Add(context.Request.RawUrl + " " + range);
                var bounds = range["bytes=".Length..].Split('-').Select(int.Parse).ToArray();
                // The Range end is inclusive, so bytes=8192-16383 slices data[8192..16384], which
                // is 8,192 bytes.
                var body = data[bounds[0]..(bounds[1] + 1)];
                // The current request has already been added, so the count is 1 only on the first
                // request for bytes 8192-16383, and later repeats are served intact.
                if (bounds[0] == 8192 && requests.Count(r => r.EndsWith(range)) == 1)
                {
                    body[0] ^= 1;
                }
                // A 206 status with an exact length answers the Range request as partial content.
                context.Response.StatusCode = 206;
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body);
                context.Response.Close();
            }
        });

        var result = Run("-downloadfile", "-pathtooldfile=" + oldFile, "-pathtosignature=" + newFile + ".dus", "-urltonewfile=http://127.0.0.1:" + port + "/new.bin?v=2");
        // 24,576 covers chunks 1, 3 and 4, so the total is unchanged even though chunk 1 is
        // fetched twice.
        Assert.Equal((0, "Downloaded: 0 of 24576 Bytes"), result);
        Assert.Equal(data, File.ReadAllBytes(oldFile));
        // Chunk 1 appears twice because its first body was corrupted, chunks 3 and 4 arrive in one
        // combined range, and the ?v=2 query reaches the server on every request.
        Assert.Equal(["/new.bin?v=2 bytes=0-8191", "/new.bin?v=2 bytes=8192-16383", "/new.bin?v=2 bytes=8192-16383", "/new.bin?v=2 bytes=24576-40959"], requests);
    }

    private static int FreePort()
    {
        // Binding to port 0 lets the OS choose a free loopback port, which is released again
        // before returning so a server can take it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void WaitForPort(int port)
    {
        // Tries up to 100 connections 50 ms apart, about five seconds in all, and returns without
        // error if none succeeds.
        for (var i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException)
            {
                Thread.Sleep(50);
            }
        }
    }
}
