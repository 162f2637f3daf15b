/*
 * Brings a local copy of a file up to date with a newer remote version by fetching only the chunks
 * that differ, guided by a signature file of per-chunk hashes. Main picks one of four modes from
 * the command line: check a signature against its file, create a signature, estimate the download
 * size, or download and rebuild. The signature holds, for each 8192-byte chunk of the new file, a
 * squared-byte-sum weak hash and a 128-bit MurmurHash3 strong hash. The old file is scanned at
 * every byte offset in parallel partitions, using a rolling weak hash that is confirmed by the
 * strong hash. Settings and results live in static fields on Program, so Signature.ReadHeader or
 * ReadSignature must run before FindMatchingChunks, which must run before the download loop reads
 * MatchedOffsets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
namespace DeltaUpdate
{
    public static class BitExtensions
    {
        /// <summary>
        /// Shifts bind tighter than |, and 64 - count is evaluated before &gt;&gt;, so this ORs the
        /// two halves of a 64-bit rotation.
        /// </summary>
        public static ulong RotateLeft(this ulong value, int count)
        {
            return value << count | value >> 64 - count;
        }

        public static ulong RotateRight(this ulong value, int count)
        {
            return value >> count | value << 64 - count;
        }

        /// <summary>
        /// Reads 8 bytes starting at offset, in the machine's byte order, with no alignment
        /// requirement; callers must make sure offset + 8 does not pass the end of buffer.
        /// </summary>
        public static unsafe ulong ReadUInt64(this byte[] buffer, int offset)
        {
            fixed (byte* pointer = &buffer[offset])
            {
                return *(ulong*)pointer;
            }
        }
    }
    /// <summary>
    /// Computes a 128-bit MurmurHash3 (x64 variant) of a whole byte array: 16-byte blocks are
    /// folded into _h1/_h2, then the tail, then the finaliser in Hash. Each call site in this
    /// program creates a fresh instance per hash.
    /// </summary>
    internal sealed class Murmur3Hasher
    {
        //private variables
        private ulong _length;
        private uint _seed;
        private ulong _h1;
        private ulong _h2;
        //private consts (hash)
        private const ulong c1 = 0x87c37b91114253d5L; //9782798678568883157
        private const ulong c2 = 0x4cf5ad432745937fL; //5545529020109919103
        /// <summary>
        /// Block length in bytes, and also the size of the digest array that Hash returns.
        /// </summary>
        public static ulong BlockSize = 16ul;

        /// <summary>
        /// Folds one 16-byte block into the running state; h2 is added into h1, and then the new h1
        /// into h2, so the two lanes stay coupled and the order of these steps matters.
        /// </summary>
        private void BlockMix(ulong k1, ulong k2)
        {
            _h1 ^= MixKey1(k1);
            _h1 = _h1.RotateLeft(27);
            _h1 += _h2;
            _h1 = _h1 * 5 + 0x52dce729;

            _h2 ^= MixKey2(k2);
            _h2 = _h2.RotateLeft(31);
            _h2 += _h1;
            _h2 = _h2 * 5 + 0x38495ab5;
        }

        /// <summary>
        /// MixKey1 and MixKey2 use the same constants in swapped order with different rotations,
        /// one for each half of a block.
        /// </summary>
        private static ulong MixKey1(ulong x)
        {
            x *= c1;
            x = x.RotateLeft(31);
            x *= c2;
            return x;
        }

        private static ulong MixKey2(ulong x)
        {
            x *= c2;
            x = x.RotateLeft(33);
            x *= c1;
            return x;
        }

        /// <summary>
        /// Final avalanche step, applied to each lane so that every input bit affects every output
        /// bit.
        /// </summary>
        private static ulong fmix64(ulong k)
        {
            k ^= k >> 33;
            k *= 0xff51afd7ed558ccdL;
            k ^= k >> 33;
            k *= 0xc4ceb9fe1a85ec53L;
            k ^= k >> 33;

            return k;
        }

        /// <summary>
        /// Hash has to be read right after Process because the finaliser changes the state; reading
        /// it a second time gives a different value.
        /// </summary>
        public byte[] ComputeHash(byte[] data)
        {
            Process(data);
            return Hash;
        }

        /// <summary>
        /// Resets h1 to the seed and the byte count; _length counts every byte and is mixed in at
        /// finalisation.
        /// </summary>
        private void Process(byte[] data)
        {
            _h1 = _seed;
            _length = 0;

            var offset = 0;
            var remaining = (ulong)data.Length;

            // Consumes whole 16-byte blocks as two 64-bit words; for 37 bytes that is two blocks
            // (32 bytes) and a 5-byte tail.
            while (remaining >= BlockSize)
            {
                var k1 = data.ReadUInt64(offset);
                offset += 8;
                var k2 = data.ReadUInt64(offset);
                offset += 8;

                _length += BlockSize;
                remaining -= BlockSize;
                BlockMix(k1, k2);
            }

            if (remaining > 0)
            {
                ProcessTail(data, remaining, offset);
            }
        }

        /// <summary>
        /// Handles the final 1..15 bytes, which are zero-padded into k1 and k2 without the
        /// rotations and additions that BlockMix applies.
        /// </summary>
        private void ProcessTail(byte[] data, ulong remaining, int offset)
        {
            ulong k1 = 0;
            ulong k2 = 0;
            _length += remaining;
            // The subtraction is unsigned, so remaining 0 wraps to a huge value and also fails
            // this test; only 1..15 pass.
            if (remaining - 1 > 14)
            {
                throw new Exception("Something went wrong with remaining bytes calculation.");
            }
            // With 8 or more bytes, the first 8 fill k1 in one read and bytes 8..14 go into k2 at
            // their little-endian positions; with 10 bytes, k2 = b8 | b9 << 8.
            if (remaining >= 8)
            {
                if (remaining >= 15)
                {
                    k2 ^= (ulong)data[offset + 14] << 48;
                }
                if (remaining >= 14)
                {
                    k2 ^= (ulong)data[offset + 13] << 40;
                }
                if (remaining >= 13)
                {
                    k2 ^= (ulong)data[offset + 12] << 32;
                }
                if (remaining >= 12)
                {
                    k2 ^= (ulong)data[offset + 11] << 24;
                }
                if (remaining >= 11)
                {
                    k2 ^= (ulong)data[offset + 10] << 16;
                }
                if (remaining >= 10)
                {
                    k2 ^= (ulong)data[offset + 9] << 8;
                }
                if (remaining >= 9)
                {
                    k2 ^= data[offset + 8];
                }
                // remaining >= 8 here, so the 8-byte read stays inside the array.
                k1 ^= data.ReadUInt64(offset);
            }
            else
            {
                if (remaining >= 7)
                {
                    k1 ^= (ulong)data[offset + 6] << 48;
                }
                if (remaining >= 6)
                {
                    k1 ^= (ulong)data[offset + 5] << 40;
                }
                if (remaining >= 5)
                {
                    k1 ^= (ulong)data[offset + 4] << 32;
                }
                if (remaining >= 4)
                {
                    k1 ^= (ulong)data[offset + 3] << 24;
                }
                if (remaining >= 3)
                {
                    k1 ^= (ulong)data[offset + 2] << 16;
                }
                if (remaining >= 2)
                {
                    k1 ^= (ulong)data[offset + 1] << 8;
                }
                k1 ^= data[offset];
            }
            // The tail keys are only XORed in; the lanes are combined later in Hash.
            _h1 ^= MixKey1(k1);
            _h2 ^= MixKey2(k2);
        }

        /// <summary>
        /// Finalises the state: length is mixed into both lanes, the lanes are cross-added, fmix64
        /// is applied, and they are cross-added again. The result is h1 followed by h2, each in
        /// BitConverter byte order, 16 bytes in all.
        /// </summary>
        public byte[] Hash
        {
            get
            {
                _h1 ^= _length;
                _h2 ^= _length;
                _h1 += _h2;
                _h2 += _h1;
                _h1 = fmix64(_h1);
                _h2 = fmix64(_h2);
                _h1 += _h2;
                _h2 += _h1;
                var array = new byte[BlockSize];
                Array.Copy(BitConverter.GetBytes(_h1), 0, array, 0, 8);
                Array.Copy(BitConverter.GetBytes(_h2), 0, array, 8, 8);
                return array;
            }
        }
    }
    /// <summary>
    /// Compares strong-hash entries, shaped as { byte[] murmur hash, int chunk index }, for the
    /// StrongHashes set. Equality also depends on whether the chunk has already been matched.
    /// </summary>
    internal sealed class ChunkComparer : IEqualityComparer<object[]>
    {
        /// <summary>
        /// Returns true only when the contents are equal and x's chunk is still unmatched (-1 in
        /// MatchedOffsets). On a match it copies x's index into y[1], so the caller learns from its
        /// own probe key which chunk it hit.
        /// </summary>
        public bool Equals(object[] x, object[] y)
        {
            // While the set is being built, MatchedOffsets is still all zeros, so this test fails
            // and identical chunks each keep their own entry. During scanning, an entry that is
            // already matched is passed over, so a later duplicate can still be found.
            if (Program.MatchedOffsets[(int)x[1]] == -1)
            {
                if (((byte[])x[0]).SequenceEqual((byte[])y[0]))
                {
                    y[1] = x[1];
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Takes only the bytes in slot 0 and ignores the index, so a probe carrying any index
        /// value reaches the entries whose content it may equal.
        /// </summary>
        public int GetHashCode(object[] obj)
        {
            return HashCodeFinalizer.ToHashCode(ByteArrayHasher.ComputeHash((byte[])obj[0]));
        }
    }
    /// <summary>
    /// Scans one partition of Program.FileData for windows whose hashes match a chunk of the new
    /// file. It starts from the precomputed weak hash of the window at _start.
    /// </summary>
    internal sealed class ChunkScanner
    {
        //private variables
        private int _start;
        private int _weakHash;
        public ChunkScanner(int start, int weakHash)
        {
            _start = start;
            _weakHash = weakHash;
        }
        /// <summary>
        /// Slides an 8192-byte window one byte at a time, starting at _start. Each window whose
        /// weak hash is in WeakHashes is confirmed with a Murmur3 lookup in StrongHashes, and the
        /// first position claimed for each chunk is recorded atomically.
        /// </summary>
        public bool ScanChunks()
        {
            var chunkKey = new object[2];
            {
                var window = new byte[Program.ChunkSize];
                // Window starts stop PartitionSize bytes later, but never past Length -
                // WindowSize, so a full ChunkSize window always fits. For example, with 1,000,000
                // bytes and 64 partitions, partition 3 starts windows from 46875 to 62499.
                var end = _start + Program.PartitionSize;
                if (end > Program.FileData.Length - Program.WindowSize)
                {
                    end = Program.FileData.Length - Program.WindowSize;
                }
                var position = _start;
                var matchEnd = -1;
                for (; position < end; position++)
                {
                    // Rolling update: the square of the byte leaving the window is removed and the
                    // square of the byte entering is added. The window covers
                    // position..position+WindowSize, which is ChunkSize bytes.
                    if (position > _start)
                    {
                        _weakHash -= Program.FileData[position - 1] * Program.FileData[position - 1];
                        _weakHash += Program.FileData[position + Program.WindowSize] * Program.FileData[position + Program.WindowSize];
                    }
                    // After a confirmed match, lookups are skipped until the window has moved past
                    // the matched chunk, so matches do not overlap. The rolling sum is still
                    // updated.
                    if (position > matchEnd)
                    {
                        // The cheap weak test runs first; the Murmur3 hash of the window is
                        // computed only when it passes.
                        if (Program.WeakHashes.Contains(_weakHash % Program.HashModulus))
                        {
                            Array.Copy(Program.FileData, position, window, 0, Program.ChunkSize);
                            chunkKey[0] = new Murmur3Hasher().ComputeHash(window);
                            // Index 0 is a placeholder; after a successful Contains, the comparer
                            // has overwritten it with the matched chunk's index.
                            chunkKey[1] = 0;
                            // CompareExchange claims the chunk only if no other partition has done
                            // so since Equals checked it. The stored offset is absolute in the old
                            // file: the segment start plus the position in this segment.
                            if (Program.StrongHashes.Contains(chunkKey) && Interlocked.CompareExchange(ref Program.MatchedOffsets[(int)chunkKey[1]], Program.SegmentOffset + position, -1) == -1)
                            {
                                Interlocked.Increment(ref Program.MatchedBlockCount);
                                // Marks the end of the matched window for the skip test above.
                                matchEnd = position + Program.WindowSize;
                            }
                        }
                    }
                }
            }
            return true;
        }
    }
    /// <summary>
    /// Entry point and shared state. The static fields below carry the signature data and scan
    /// results between the mode methods, ChunkScanner and ChunkComparer.
    /// </summary>
    internal sealed class Program
    {
        //public variables
        public static int PartitionSize;
        /// <summary>
        /// Length of the old file, used to split it into read segments.
        /// </summary>
        public static int OldFileLength;
        public static int FileLength;
        public static byte[] FileData;
        /// <summary>
        /// One slot per chunk of the new file: the absolute offset in the old file where the chunk
        /// was found, or -1 when it must be downloaded.
        /// </summary>
        public static int[] MatchedOffsets;
        public static HashSet<int> WeakHashes;
        /// <summary>
        /// Strong-hash entries keyed by content. ChunkComparer writes the matched index back into
        /// the probe key.
        /// </summary>
        public static HashSet<object[]> StrongHashes;
        /// <summary>
        /// Byte offset of the current segment in the old file, which ChunkScanner adds to its
        /// positions.
        /// </summary>
        public static int SegmentOffset;
        public static Signature CurrentSignature;
        public static Options CurrentOptions;
        /// <summary>
        /// Modulus for the weak hash; replaced by the value stored in the signature when it is
        /// read, so hashes of the old file use the same modulus as the signature.
        /// </summary>
        public static int HashModulus = 2053;
        public static int MatchedBlockCount = 0;
        /// <summary>
        /// ChunkSize is the chunk length in bytes. WindowSize is one less, the inclusive offset of
        /// a window's last byte, which suits HTTP byte ranges.
        /// </summary>
        public static int ChunkSize = 8192;
        public static int WindowSize = 8191;
        /// <summary>
        /// Number of parallel scan partitions per segment; lowered to 1 for small segments.
        /// </summary>
        private static int PartitionCount = 64;
        /// <summary>
        /// Scratch accumulator shared by calls to ComputeWeakHash; it is reset at the start of each
        /// call.
        /// </summary>
        private static int WeakHashSum = 0;
        private static string ToolVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();
        /// <summary>
        /// Exit codes: 0 for wrong parameters, 13 for errors. Any exception is reported with its
        /// stack trace and also exits with 13.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                StartupInitializer.Initialize();
                var num = 0;
                // Picks the mode from the first argument that starts with a mode switch
                // (case-insensitive); any later mode switches are ignored.
                while (num < args.Length)
                {
                    if (args[num].ToLower(CultureInfo.InvariantCulture).StartsWith("-checksignature"))
                    {
                        CurrentOptions = new Options(0);
                        break;
                    }
                    if (args[num].ToLower(CultureInfo.InvariantCulture).StartsWith("-createsignature"))
                    {
                        CurrentOptions = new Options(1);

                        break;
                    }
                    if (args[num].ToLower(CultureInfo.InvariantCulture).StartsWith("-getdownloadsize"))
                    {
                        CurrentOptions = new Options(2);

                        break;
                    }
                    if (args[num].ToLower(CultureInfo.InvariantCulture).StartsWith("-downloadfile"))
                    {
                        CurrentOptions = new Options(3);

                        break;
                    }
                    num++;
                }

                if (CurrentOptions == null)
                {
                    Console.WriteLine("Error: Wrong Parameters");
                    Environment.Exit(0);
                }

                // Reads the value options. If an option is repeated, the last one wins.
                for (var i = 0; i < args.Length; i++)
                {
                    if (args[i].ToLower(CultureInfo.InvariantCulture).StartsWith("-pathtosignature="))
                    {
                        // Split with a count of 2 keeps any further '=' characters in the value,
                        // such as in a URL query.
                        CurrentOptions.SignaturePath = args[i].Split('=', 2)[1];
                    }
                    if (args[i].ToLower(CultureInfo.InvariantCulture).StartsWith("-pathtooriginalfile="))
                    {
                        CurrentOptions.OriginalFilePath = args[i].Split('=', 2)[1];
                    }
                    if (args[i].ToLower(CultureInfo.InvariantCulture).StartsWith("-pathtooldfile="))
                    {
                        CurrentOptions.OldFilePath = args[i].Split('=', 2)[1];
                    }
                    if (args[i].ToLower(CultureInfo.InvariantCulture).StartsWith("-urltonewfile="))
                    {
                        CurrentOptions.URLToNewFile = args[i].Split('=', 2)[1];
                    }

                    if (args[i].ToLower(CultureInfo.InvariantCulture).StartsWith("-withfullmd5confirmation"))
                    {
                        CurrentOptions.WithFullMD5Confirmation = true;
                    }
                }

                // IsValid checks, for each mode, that the required paths and the URL are present
                // and well formed.
                if (CurrentOptions.IsValid() == false)
                {
                    Console.WriteLine("Error: Wrong Parameters");
                    Environment.Exit(0);
                }

                CurrentSignature = new Signature();
                // Modes: 0 check signature, 1 create signature, 2 report download size, 3 download
                // and rebuild.
                switch (CurrentOptions.Modus)
                {
                    case 0:
                    {

                        CheckSignature();
                        break;
                    }
                    case 1:
                    {

                        CreateSignature();
                        break;
                    }

                    case 2:
                    {

                        GetDownloadSize();
                        break;
                    }
                    case 3:
                    {

                        DownloadFile();
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: " + ex.Message);
                Console.WriteLine(ex.StackTrace);
                Environment.Exit(13);
            }
        }

        /// <summary>
        /// Succeeds only if the original file's length and MD5 both equal the values in the
        /// signature header; the chunk hashes are not read.
        /// </summary>
        private static bool CheckSignature()
        {
            CurrentSignature.ReadHeader();

            var fileInfo = new FileInfo(CurrentOptions.OriginalFilePath);
            // The length is checked first so that a file of the wrong size is never hashed.
            if (fileInfo.Length > int.MaxValue || fileInfo.Length != CurrentSignature.FileLength)
            {
                Console.WriteLine("Error: invalid Signature");
                Environment.Exit(13);
            }
            else
            {
                if (ComputeFileMd5(CurrentOptions.OriginalFilePath).SequenceEqual(CurrentSignature.MD5Hash) == false)
                {
                    Console.WriteLine("Error: invalid Signature");
                    Environment.Exit(13);
                }
            }
            Console.WriteLine("No Errors");
            return true;
        }

        /// <summary>
        /// Builds a signature for OriginalFilePath and writes it to the same path plus ".dus".
        /// Files over int.MaxValue bytes are rejected.
        /// </summary>
        private static bool CreateSignature()
        {
            var fileInfo = new FileInfo(CurrentOptions.OriginalFilePath);
            if (fileInfo.Length <= int.MaxValue)
            {
                CurrentSignature.FileLength = (int)fileInfo.Length;
                FileLength = CurrentSignature.FileLength;

                // Ceiling division: 20000 bytes gives 20000 / 8192 = 2 with 3616 left over, so 3
                // chunks.
                var TempCountOfChunks = FileLength / ChunkSize;
                if (FileLength % ChunkSize > 0)
                {
                    TempCountOfChunks++;
                }

                var TempRKs = new byte[TempCountOfChunks][];
                var TempMurMur3s = new byte[TempCountOfChunks][];
                var buffer = new byte[ChunkSize];

                CurrentSignature.ChunkCount = TempCountOfChunks;

                var flag = false;

                // The modulus becomes the smallest prime above 65025 * 8192 = 532684800 and is
                // saved as RKMod, so readers of the signature use the same modulus.
                var TempMod = 65025 * ChunkSize;

                if (TempMod > HashModulus)
                {
                    while (flag == false)
                    {
                        TempMod++;
                        flag = IsPrime(TempMod);
                    }
                    HashModulus = TempMod;
                }
                CurrentSignature.RKMod = TempMod;

                // The file is read chunk by chunk, so only one ChunkSize buffer is held in memory.
                var TempStreamReader = new BinaryReader(new FileStream(CurrentOptions.OriginalFilePath, FileMode.Open));

                var TempCount = 0;
                var TempCounter = 0;
                while (TempCount < FileLength)
                {
                    // The true test means 8191 bytes or fewer remain, so the last chunk is read at
                    // its real size. For 20000 bytes, the chunk at 16384 reads 3616 bytes.
                    if (TempCount + WindowSize >= FileLength)
                    {
                        buffer = new byte[FileLength - TempCount];
                    }
                    buffer = TempStreamReader.ReadBytes(buffer.Length);

                    TempMurMur3s[TempCounter] = new Murmur3Hasher().ComputeHash(buffer);
                    // The weak hash is stored as its 4 BitConverter bytes; ReadSignature and
                    // FindMatchingChunks read it back with ToInt32.
                    TempRKs[TempCounter] = BitConverter.GetBytes(ComputeWeakHash(buffer, 0));
                    TempCounter++;
                    TempCount += ChunkSize;
                }

                TempStreamReader.Close();
                CurrentSignature.RKs = TempRKs;
                CurrentSignature.MurMur3s = TempMurMur3s;

                CurrentSignature.MD5Hash = ComputeFileMd5(CurrentOptions.OriginalFilePath);

                CurrentSignature.WriteSignature();

                Console.WriteLine("No Errors");
            }
            else
            {
                Console.WriteLine("Error: File too big - Max 2GB");
                Environment.Exit(13);
            }
            return true;
        }
        /// <summary>
        /// Estimates how many bytes a download would fetch. With the MD5 option, an old file whose
        /// length and MD5 already match reports that no update is needed.
        /// </summary>
        private static bool GetDownloadSize()
        {
            var fileInfo = new FileInfo(CurrentOptions.OldFilePath);
            if (fileInfo.Length <= int.MaxValue)
            {
                CurrentSignature.ReadHeader();
                if (CurrentOptions.WithFullMD5Confirmation == false || (fileInfo.Length != CurrentSignature.FileLength || !ComputeFileMd5(CurrentOptions.OldFilePath).SequenceEqual(CurrentSignature.MD5Hash)))
                {
                    CurrentSignature.ReadSignature();
                    FindMatchingChunks();
                    // Unmatched chunks times ChunkSize, with the last chunk counted as full: 100
                    // chunks with 93 matched gives 7 * 8192 = 57344 bytes.
                    Console.WriteLine("Updatesize: " + ((MatchedOffsets.Length - MatchedBlockCount) * ChunkSize) + " Bytes");
                }
                else
                {
                    Console.WriteLine("No Update Needed");
                }
            }
            else
            {
                Console.WriteLine("Error: File too big - Max 2GB");
                Environment.Exit(13);
            }
            return true;
        }
        /// <summary>
        /// Finds, for each chunk in the signature, a position in the old file with the same
        /// content, filling MatchedOffsets and MatchedBlockCount. The old file is read in segments
        /// of 104857600 bytes, each scanned by parallel ChunkScanners.
        /// </summary>
        private static bool FindMatchingChunks()
        {
            MatchedBlockCount = 0;
            var strongHashEntries = new object[CurrentSignature.ChunkCount][];
            var weakHashValues = new int[CurrentSignature.RKs.Count()];
            MatchedOffsets = new int[CurrentSignature.RKs.Count()];
            for (var i = 0; i < CurrentSignature.RKs.Count(); i++)
            {
                strongHashEntries[i] = new object[]
                {
                    CurrentSignature.MurMur3s[i],
                    i
                };
                weakHashValues[i] = BitConverter.ToInt32(CurrentSignature.RKs[i], 0);
            }
            // Built while MatchedOffsets is still all zeros; see ChunkComparer.Equals for why this
            // keeps duplicate chunks apart.
            StrongHashes = new HashSet<object[]>(strongHashEntries, new ChunkComparer());

            WeakHashes = new HashSet<int>(weakHashValues);
            weakHashValues = null;
            strongHashEntries = null;
            CurrentSignature.RKs = null;

            var binaryReader = new BinaryReader(new FileStream(CurrentOptions.OldFilePath, FileMode.Open));
            OldFileLength = (int)binaryReader.BaseStream.Length;
            // For example, 250000000 bytes gives 2 + 1 = 3. Segments 0 and 1 read 104857600 bytes
            // each, segment 2 reads the last 40284800, and segment 3 finds end of file.
            var segmentCount = (int)(binaryReader.BaseStream.Length / 104857600L + 1L);
            var list = new List<ChunkScanner>();
            // -1 marks a chunk as not yet found. Equals and CompareExchange both depend on it, so
            // it must be set before any scan starts.
            for (var j = 0; j < MatchedOffsets.Count(); j++)
            {
                MatchedOffsets[j] = -1;
            }
            // The loop runs to segmentCount inclusive; an extra read at end of file returns no
            // data and hits the break below.
            for (var segment = 0; segment <= segmentCount; segment++)
            {
                // A file smaller than one segment is read whole; the next pass gets an empty array
                // and stops.
                if (segmentCount == 1)
                {
                    FileData = binaryReader.ReadBytes(OldFileLength);
                }
                else if (segment == segmentCount)
                {
                    FileData = binaryReader.ReadBytes(OldFileLength % 104857600);
                }
                else
                {
                    FileData = binaryReader.ReadBytes(104857600);
                }
                // A segment too short to hold one window ends the scan. Matches that would cross a
                // segment boundary are not looked for.
                if (FileData.Length <= ChunkSize + 1)
                {
                    break;
                }
                // This changes the static field, so any later segment in the same run also uses
                // one partition.
                if (FileData.Length < 32000)
                {
                    PartitionCount = 1;
                }
                // Integer division, so partition starts are multiples of PartitionSize. The last
                // partition's end is clamped inside ChunkScanner.
                PartitionSize = FileData.Length / PartitionCount;
                for (var partition = 0; partition < PartitionCount; partition++)
                {
                    var item = new ChunkScanner(partition * PartitionSize, ComputeWeakHash(FileData, partition * PartitionSize));
                    list.Add(item);
                }
                // Set before the parallel scan so that every scanner adds the same base offset.
                SegmentOffset = segment * 104857600;
                Parallel.For(0, PartitionCount, new ParallelOptions
                {
                    MaxDegreeOfParallelism = PartitionCount
                },
                delegate (int index)
                {
                    list[index].ScanChunks();
                });
                FileData = null;
                list.Clear();
                GC.Collect();
            }
            binaryReader.Close();
            binaryReader = null;
            list = null;
            WeakHashes = null;
            StrongHashes = null;
            GC.Collect();
            return true;
        }
        /// <summary>
        /// Rebuilds the new file into OldFilePath + ".temp": matched chunks are copied from the old
        /// file, and each run of unmatched chunks is fetched in a single HTTP range request. With
        /// the MD5 option, an old file that already matches exits early with code 13.
        /// </summary>
        private static bool DownloadFile()
        {
            CurrentSignature.ReadSignature();
            if (CurrentOptions.WithFullMD5Confirmation && new FileInfo(CurrentOptions.OldFilePath).Length == CurrentSignature.FileLength && ComputeFileMd5(CurrentOptions.OldFilePath).SequenceEqual(CurrentSignature.MD5Hash))
            {
                    Console.WriteLine("No Update Needed");
                    Environment.Exit(13);
            }

            var httpWebRequest = (HttpWebRequest)WebRequest.Create(CurrentOptions.URLToNewFile);
            httpWebRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.Default);
            // A probe for bytes 0..8191 tests whether the server honours range requests before any
            // scanning is done.
            httpWebRequest.AddRange(0, WindowSize);
            httpWebRequest.UserAgent = string.Format("SelvoNex Delta Update Tool Version: {0}", ToolVersion);
            httpWebRequest.Proxy = null;
            httpWebRequest.Accept = "*/*";
            var response = httpWebRequest.GetResponse();
            // Range support is assumed if the headers advertise byte ranges or if the body has
            // exactly the 8192 bytes requested.
            var rangesSupported = response.Headers.ToString().Contains("Accept-Ranges: bytes") || response.ContentLength == ChunkSize;
            response.Close();

            if (rangesSupported)
            {
                FindMatchingChunks();

                ZD.A(1);

                //Download
                var binaryReader = new BinaryReader(new FileStream(CurrentOptions.OldFilePath, FileMode.Open));


                // Any leftover temp file is removed, so the rebuild starts from an empty file.
                if (System.IO.File.Exists(CurrentOptions.OldFilePath + ".temp"))
                {
                    System.IO.File.Delete(CurrentOptions.OldFilePath + ".temp");
                }
                var binaryWriter = new BinaryWriter(new FileStream(CurrentOptions.OldFilePath + ".temp", FileMode.Create));
                var buffer = new byte[ChunkSize];
                var numOfBytesToRead = ChunkSize;
                var failcounter = 0;
                var numOfAllToDownBytes = 0;
                // Used only for progress output, with the last chunk counted as full.
                var numOfTotalBytes = (MatchedOffsets.Length - MatchedBlockCount) * ChunkSize;
                // First pass: each chunk found in the old file is copied from its recorded offset
                // to its place in the new layout, chunk * ChunkSize.
                for (var chunk = 0; chunk < MatchedOffsets.Length; chunk++)
                {
                    if (MatchedOffsets[chunk] != -1)
                    {
                        // The last chunk can be shorter: FileLength 20000 gives 20000 - 2 * 8192 =
                        // 3616 bytes.
                        if (chunk == MatchedOffsets.Length - 1)
                        {
                            numOfBytesToRead = FileLength - chunk * ChunkSize;
                            buffer = new byte[numOfBytesToRead];
                        }
                        binaryReader.BaseStream.Seek(MatchedOffsets[chunk], SeekOrigin.Begin);
                        binaryWriter.BaseStream.Seek(chunk * ChunkSize, SeekOrigin.Begin);
                        binaryWriter.Write(binaryReader.ReadBytes(buffer.Length));
                    }
                }

                // Second pass: consecutive unmatched chunks are fetched together, each is checked
                // against its Murmur3 hash, and it is written at its position.
                for (var chunk = 0; chunk < MatchedOffsets.Length; chunk++)
                {
                    if (MatchedOffsets[chunk] == -1)
                    {
                        // Downloaded bytes grow in steps of 8192, so this prints once every 125
                        // chunks (1024000 / 8192).
                        if (numOfAllToDownBytes % 1024000 == 0)
                        {
                            Console.WriteLine("Downloaded: " + numOfAllToDownBytes + " of " + numOfTotalBytes + " Bytes");
                        }
                        // HTTP ranges are inclusive, so chunk 4 covers 32768..40959.
                        var RangeTo = chunk * ChunkSize + WindowSize;
                        var NumOfChunksToRead = 1;
                        numOfAllToDownBytes += ChunkSize;
                        // Extends the run while the following chunks are also unmatched. If chunks
                        // 4, 5 and 6 are unmatched, the range becomes 32768..57343, three chunks.
                        for (var next = chunk + 1; next < MatchedOffsets.Length; next++)
                        {
                            if (MatchedOffsets[next] != -1)
                            {
                                break;
                            }
                            RangeTo = next * ChunkSize + WindowSize;
                            NumOfChunksToRead++;
                            numOfAllToDownBytes += ChunkSize;
                        }
                        // The clamp keeps the range inside the file when the run includes the
                        // short last chunk.
                        if (RangeTo > FileLength)
                        {
                            RangeTo = FileLength - 1;
                        }
                        httpWebRequest = (HttpWebRequest)WebRequest.Create(CurrentOptions.URLToNewFile);
                        httpWebRequest.CachePolicy = new RequestCachePolicy(RequestCacheLevel.Default);
                        httpWebRequest.AddRange(chunk * ChunkSize, RangeTo);
                        httpWebRequest.UserAgent = string.Format("SelvoNex Delta Update Tool Version: {0}", ToolVersion);
                        httpWebRequest.Proxy = null;
                        httpWebRequest.Accept = "*/*";

                        response = httpWebRequest.GetResponse();
                        // The body is read using the length the server declared.
                        var TempBuffer = new BinaryReader(response.GetResponseStream()).ReadBytes((int)response.ContentLength);
                        response.Close();

                        // Splits the response into its chunks. Only the last chunk of the file
                        // uses a shorter buffer.
                        for (var part = 0; part < NumOfChunksToRead; part++)
                        {

                            if (chunk + part == MatchedOffsets.Length - 1)
                            {
                                numOfBytesToRead = TempBuffer.Length - part * ChunkSize;
                                buffer = new byte[numOfBytesToRead];
                            }
                            Array.Copy(TempBuffer, part * ChunkSize, buffer, 0, numOfBytesToRead);
                            // A chunk is written only if its Murmur3 hash equals the one in the
                            // signature.
                            if (new Murmur3Hasher().ComputeHash(buffer).SequenceEqual(CurrentSignature.MurMur3s[chunk + part]))
                            {
                                binaryWriter.BaseStream.Seek((chunk + part) * ChunkSize, SeekOrigin.Begin);
                                binaryWriter.Write(buffer);
                                // failcounter is cleared only when the whole run has verified.
                                if (part == NumOfChunksToRead - 1)
                                {
                                    failcounter = 0;
                                }
                            }
                            else
                            {
                                // The decrement undoes the loop's increment, so the whole run is
                                // requested again from the same starting chunk.
                                chunk--;
                                failcounter++;
                                numOfBytesToRead = ChunkSize;
                                buffer = new byte[ChunkSize];
                                // The 20th consecutive failure ends the program with code 13.
                                if (failcounter > 19)
                                {
                                    Console.WriteLine("Something went wrong - cannot get Range " + chunk * ChunkSize + " - " + (chunk * ChunkSize + (chunk + NumOfChunksToRead - 1) * ChunkSize));
                                    Environment.Exit(13);
                                }
                                break;
                            }
                        }
                        // On success the loop skips over the chunks already written in this run.
                        if (failcounter == 0)
                        {
                            chunk += NumOfChunksToRead - 1;
                        }
                    }
                }
                binaryReader.Close();
                binaryWriter.Close();


                // With the MD5 option, the old file is replaced only if the temp file's length and
                // MD5 match the signature; otherwise the temp file is left in place.
                if (CurrentOptions.WithFullMD5Confirmation)
                {
                    if (new FileInfo(CurrentOptions.OldFilePath + ".temp").Length != CurrentSignature.FileLength || !ComputeFileMd5(CurrentOptions.OldFilePath + ".temp").SequenceEqual(CurrentSignature.MD5Hash))
                    {
                        Console.WriteLine("Something went wrong - invalid MD5 of new File");
                    }
                    else
                    {
                        System.IO.File.Delete(CurrentOptions.OldFilePath);
                        System.IO.File.Move(CurrentOptions.OldFilePath + ".temp", CurrentOptions.OldFilePath);
                    }
                }
                else
                {
                    System.IO.File.Delete(CurrentOptions.OldFilePath);
                    System.IO.File.Move(CurrentOptions.OldFilePath + ".temp", CurrentOptions.OldFilePath);
                }

            }
            else
            {
                Console.WriteLine("Error: Server is not compatible");
            }

            return true;
        }

        /// <summary>
        /// MD5 of the whole file, read as a stream.
        /// </summary>
        private static byte[] ComputeFileMd5(string path)
        {
            var fileStream = new FileStream(path, FileMode.Open);
            var TempMD5Result = MD5.Create().ComputeHash(fileStream);
            fileStream.Close();
            return TempMD5Result;
        }

        /// <summary>
        /// Trial division by odd numbers up to the rounded square root; 9 gives a limit of 3 and
        /// fails at i = 3.
        /// </summary>
        private static bool IsPrime(int number)
        {
            if (number < 2)
            {
                return false;
            }
            if (number % 2 == 0)
            {
                return false;
            }
            int num = (int)Math.Round(Math.Sqrt(number), 0);
            int i = 3;
            while (i <= num)
            {
                if (number % i == 0)
                {
                    return false;
                }
                i += 2;
            }
            return true;
        }

        /// <summary>
        /// Sum of squared bytes over up to ChunkSize bytes from offset, reduced mod HashModulus. A
        /// short final chunk sums only the bytes it has.
        /// </summary>
        private static int ComputeWeakHash(byte[] data, int offset)
        {
            WeakHashSum = 0;
            // The sum is unchecked; 8192 * 255 * 255 = 532684800 still fits in an int.
            unchecked
            {
                int end = offset + ChunkSize;
                if (end > data.Length)
                {
                    end = data.Length;
                }
                int i = offset;
                while (i < end)
                {
                    if (data[i] != 0)
                    {
                        WeakHashSum += data[i] * data[i];
                    }
                    i++;
                }
                // The result depends on HashModulus, so it must hold the signature's value when
                // old-file hashes are compared with stored ones.
                return WeakHashSum % HashModulus;
            }
        }
    }
    internal sealed partial class Options
    {
        //private variables
        private string _signaturePath;
        private string _originalFilePath;
        private string _oldFilePath;
        /// <summary>
        /// Characters that reject a path in IsValid. The space is included, so paths containing
        /// spaces are refused.
        /// </summary>
        private char[] _invalidChars = new char[]
        {
            '"',
            '*',
            '<',
            '>',
            '?',
            '|',
            '!',
            '$',
            '&',
            ' ',
            '%'
        };
        private int _modus;
        private bool _withFullMd5Confirmation;
        private string _urlToNewFile;
        #region Getters & Setters
        public int Modus
        {
            get
            {
                return _modus;
            }
            private set
            {
                _modus = value;
            }
        }

        public bool WithFullMD5Confirmation
        {
            get
            {
                return _withFullMd5Confirmation;
            }
            set
            {
                _withFullMd5Confirmation = value;
            }
        }

        public string SignaturePath
        {
            get
            {
                return _signaturePath;
            }
            set
            {
                _signaturePath = value;
                // Strips one leading and one trailing double quote left over from command-line
                // quoting. OriginalFilePath and OldFilePath do the same.
                if (_signaturePath.Length > 0 && _signaturePath[0] == '"')
                {
                    _signaturePath = _signaturePath.Substring(1);
                }
                if (_signaturePath.Length > 0 && _signaturePath[_signaturePath.Length - 1] == '"')
                {
                    _signaturePath = _signaturePath.Substring(0, _signaturePath.Length - 1);
                }
            }
        }
        public string OriginalFilePath
        {
            get
            {
                return _originalFilePath;
            }
            set
            {
                _originalFilePath = value;
                if (_originalFilePath.Length > 0 && _originalFilePath[0] == '"')
                {
                    _originalFilePath = _originalFilePath.Substring(1);
                }
                if (_originalFilePath.Length > 0 && _originalFilePath[_originalFilePath.Length - 1] == '"')
                {
                    _originalFilePath = _originalFilePath.Substring(0, _originalFilePath.Length - 1);
                }
            }
        }

        public string OldFilePath
        {
            get
            {
                return _oldFilePath;
            }
            set
            {
                _oldFilePath = value;
                if (_oldFilePath.Length > 0 && _oldFilePath[0] == '"')
                {
                    _oldFilePath = _oldFilePath.Substring(1);
                }
                if (_oldFilePath.Length > 0 && _oldFilePath[_oldFilePath.Length - 1] == '"')
                {
                    _oldFilePath = _oldFilePath.Substring(0, _oldFilePath.Length - 1);
                }
            }
        }
        public string URLToNewFile
        {
            get
            {
                return _urlToNewFile;
            }
            set
            {
                _urlToNewFile = value;
            }
        }
        #endregion

        /// <summary>
        /// Checks every character against the list; the caller passes the full path, so the
        /// directory part is checked too.
        /// </summary>
        private bool ContainsInvalidChars(string path)
        {
            for (var i = 0; i < path.Length; i++)
            {
                for (var j = 0; j < _invalidChars.Length; j++)
                {
                    if (path[i] == _invalidChars[j])
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        public bool IsValid()
        {
            switch (Modus)
            {
                case 0:
                    if (SignaturePath != null)
                    {
                        if (SignaturePath.Length > 0)
                        {
                            if (!ContainsInvalidChars(Path.GetFullPath(SignaturePath)))
                            {
                                if (System.IO.File.Exists(SignaturePath))
                                {
                                    if (OriginalFilePath != null)
                                    {
                                        if (OriginalFilePath.Length > 0)
                                        {
                                            if (!ContainsInvalidChars(Path.GetFullPath(OriginalFilePath)))
                                            {
                                                if (System.IO.File.Exists(OriginalFilePath))
                                                {
                                                    // The signature and the original file must be
                                                    // different files, compared by full path.
                                                    if (string.Compare(Path.GetFullPath(SignaturePath), Path.GetFullPath(OriginalFilePath), StringComparison.Ordinal) != 0)
                                                    {
                                                        return true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    break;
                case 1:
                    if (OriginalFilePath != null)
                    {
                        if (OriginalFilePath.Length > 0)
                        {
                            if (!ContainsInvalidChars(Path.GetFullPath(OriginalFilePath)))
                            {
                                if (System.IO.File.Exists(OriginalFilePath))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    break;
                case 2:
                    if (OldFilePath != null)
                    {
                        if (OldFilePath.Length > 0)
                        {
                            if (!ContainsInvalidChars(Path.GetFullPath(OldFilePath)))
                            {
                                if (System.IO.File.Exists(OldFilePath))
                                {
                                    if (SignaturePath != null)
                                    {
                                        if (SignaturePath.Length > 0)
                                        {
                                            if (!ContainsInvalidChars(Path.GetFullPath(SignaturePath)))
                                            {
                                                if (System.IO.File.Exists(SignaturePath))
                                                {
                                                    return true;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    break;
                case 3:
                    if (OldFilePath != null)
                    {
                        if (OldFilePath.Length > 0)
                        {
                            if (!ContainsInvalidChars(Path.GetFullPath(OldFilePath)))
                            {
                                if (System.IO.File.Exists(OldFilePath))
                                {
                                    if (SignaturePath != null)
                                    {
                                        if (SignaturePath.Length > 0)
                                        {
                                            if (!ContainsInvalidChars(Path.GetFullPath(SignaturePath)))
                                            {
                                                if (System.IO.File.Exists(SignaturePath))
                                                {
                                                    if (URLToNewFile != null)
                                                    {
                                                        if (URLToNewFile.Length > 8)
                                                        {
                                                            if (URLToNewFile.ToLower(CultureInfo.InvariantCulture).StartsWith("http://"))
                                                            {
                                                                return true;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    break;
            }
            return false;
        }
    }
    /// <summary>
    /// Holds the signature in memory and converts it to and from its byte layout. Bytes 0..3 hold
    /// the file length, 4..19 the MD5, 20..23 RKMod and 24..27 ChunkCount. Then come ChunkCount
    /// 4-byte weak hashes and ChunkCount 16-byte Murmur3 hashes. Three chunks make 28 + 12 + 48 =
    /// 88 bytes.
    /// </summary>
    internal sealed class Signature
    {
        private byte[] _rawData;
        private int _fileLength;
        private byte[] _md5Hash;
        private int _rkMod;
        private int _chunkCount;
        private byte[][] _rks;
        private byte[][] _murMur3s;

        #region Getters & Setters
        public byte[] RawData
        {

            get
            {
                return _rawData;
            }
            set
            {
                _rawData = value;
            }
        }
        public int FileLength
        {

            get
            {
                return _fileLength;
            }
            set
            {
                _fileLength = value;
            }
        }
        public byte[] MD5Hash
        {

            get
            {
                return _md5Hash;
            }
            set
            {
                _md5Hash = value;
            }
        }
        public int RKMod
        {

            get
            {
                return _rkMod;
            }
            set
            {
                _rkMod = value;
            }
        }
        public int ChunkCount
        {

            get
            {
                return _chunkCount;
            }
            set
            {
                _chunkCount = value;
            }
        }
        public byte[][] RKs
        {

            get
            {
                return _rks;
            }
            set
            {
                _rks = value;
            }
        }
        public byte[][] MurMur3s
        {

            get
            {
                return _murMur3s;
            }
            set
            {
                _murMur3s = value;
            }
        }
        #endregion

        /// <summary>
        /// Reads the header and both hash tables. It also updates Program.FileLength and
        /// Program.HashModulus, which the scanner and download loop depend on.
        /// </summary>
        public bool ReadSignature()
        {
            RawData = System.IO.File.ReadAllBytes(Program.CurrentOptions.SignaturePath);
            FileLength = BitConverter.ToInt32(RawData, 0);
            Program.FileLength = FileLength;
            MD5Hash = new byte[16];
            Array.Copy(RawData, 4, MD5Hash, 0, 16);
            RKMod = BitConverter.ToInt32(RawData, 20);
            // Later weak hashes of the old file are reduced by this same modulus.
            Program.HashModulus = BitConverter.ToInt32(RawData, 20);
            ChunkCount = BitConverter.ToInt32(RawData, 24);
            RKs = new byte[ChunkCount][];
            MurMur3s = new byte[ChunkCount][];
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = 2
            };
            // The two tables occupy separate byte ranges, so they are copied in parallel, one task
            // each.
            Parallel.For(0, 2, options, delegate (int part)
            {
                    if (part == 0)
                    {
                        var num2 = 0;
                        while (num2 < RKs.Count())
                        {
                            RKs[num2] = new byte[4];
                            Array.Copy(RawData, 28 + num2 * 4, RKs[num2], 0, 4);
                            num2++;
                        }
                    }
                    else
                    {
                        // The Murmur3 table starts right after the weak-hash table.
                        var num3 = 28 + RKs.Count() * 4;
                        var num4 = 0;
                        while (num4 < MurMur3s.Count())
                        {
                            MurMur3s[num4] = new byte[16];
                            Array.Copy(RawData, num3 + num4 * 16, MurMur3s[num4], 0, 16);
                            num4++;
                        }
                    }
            });
            RawData = null;
            return true;
        }
        /// <summary>
        /// Reads only the 28-byte header, enough for the length and MD5 checks, and sets the same
        /// Program fields as ReadSignature.
        /// </summary>
        public bool ReadHeader()
        {
            RawData = System.IO.File.ReadAllBytes(Program.CurrentOptions.SignaturePath);

            FileLength = BitConverter.ToInt32(RawData, 0);
            Program.FileLength = FileLength;
            MD5Hash = new byte[16];

            Array.Copy(RawData, 4, MD5Hash, 0, 16);

            RKMod = BitConverter.ToInt32(RawData, 20);
            Program.HashModulus = BitConverter.ToInt32(RawData, 20);
            ChunkCount = BitConverter.ToInt32(RawData, 24);

            RawData = null;
            return true;
        }
        /// <summary>
        /// Builds the layout described on the class and writes it to OriginalFilePath + ".dus".
        /// </summary>
        public bool WriteSignature()
        {

            // The size is computed from the table lengths: 28 + 4 bytes per weak hash + 16 bytes
            // per Murmur3 hash.
            RawData = new byte[28 + RKs.Count() * 4 + MurMur3s.Count() * 16];
            Array.Copy(BitConverter.GetBytes(FileLength), 0, RawData, 0, 4);
            Array.Copy(MD5Hash, 0, RawData, 4, 16);
            Array.Copy(BitConverter.GetBytes(RKMod), 0, RawData, 20, 4);
            Array.Copy(BitConverter.GetBytes(ChunkCount), 0, RawData, 24, 4);
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = 2
            };
            Parallel.For(0, 2, options, delegate (int part)
            {
                if (part == 0)
                {
                    var num2 = 0;
                    while (num2 < RKs.Count())
                    {
                        Array.Copy(RKs[num2], 0, RawData, 28 + num2 * 4, 4);
                        num2++;
                    }
                }
                else
                {
                    var num3 = 28 + RKs.Count() * 4;
                    var num4 = 0;
                    while (num4 < MurMur3s.Count())
                    {
                        Array.Copy(MurMur3s[num4], 0, RawData, num3 + num4 * 16, 16);
                        num4++;
                    }
                }
            });
            // An existing signature file at that path is deleted and written again.
            if (System.IO.File.Exists(Program.CurrentOptions.OriginalFilePath + ".dus"))
            {
                System.IO.File.Delete(Program.CurrentOptions.OriginalFilePath + ".dus");
            }
            System.IO.File.WriteAllBytes(Program.CurrentOptions.OriginalFilePath + ".dus", RawData);
            return true;
        }
    }
}
