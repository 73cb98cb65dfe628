/*
 * Shares one fixed-size file under ProgramData between this process and the engine through a
 * memory map. Create sets up the folder's access rules and a full-size file, and writes the
 * defaults only when the file is new. Open maps the file, read-write where the account allows it
 * and read-only otherwise. Write and ReadStatus then work through one static view until Close. The
 * control half and the status half each carry a sequence counter, so a reader can tell a torn copy
 * from a settled one.
 */
using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace ZSound {
    // The shared bridge to the engine. One small file that both sides map:
    // control block going down, live meters coming up.
    internal static class EngineLink {
        /// <summary>
        /// Open writes this pair at offsets 0 and 4 whenever either differs, and it writes nothing
        /// else there.
        /// </summary>
        const uint Magic = 0x444E535Au;           // "ZSND"
        const int Version = 1;
        /// <summary>
        /// Control starts the file: header at 0, sequence at 8, settings from 16. In the settings,
        /// four int flags sit at 0 to 12 and seven floats at 16 to 40. Ten EQ floats take 44 to 80
        /// and ten room floats take 84 to 120. Status starts at 2048, so the two halves never
        /// overlap.
        /// </summary>
        const int Size = 4096;
        const int StatusOffset = 2048;

        /// <summary>
        /// In the status half, the sequence is read as an int but given 8 bytes. The tick is a long
        /// at 8, six floats run from 16 to 36, and rate, channels and active are ints at 44 to 48.
        /// </summary>
        const int OMagic = 0, OVersion = 4, OSeq = 8, OCfg = 16,
                  CEnabled = 0, CSmart = 4, CRoomOn = 8, CMeasuring = 12,
                  CBoost = 16, CBass = 20, CClarity = 24, CDialogue = 28,
                  CAmbience = 32, CDynamics = 36, CNoise = 40, CEq = 44,
                  CRoom = 84,
                  SSeq = 0, STick = 8, SIn = 16, SOut = 20, SSpeech = 24,
                  SLevel = 28, STame = 32, SLimit = 36, SRate = 40,
                  SChannels = 44, SActive = 48;

        /// <summary>
        /// The map is created with leaveOpen true, so the stream is not disposed along with the
        /// map. Close disposes all three handles itself.
        /// </summary>
        static MemoryMappedFile map;
        static MemoryMappedViewAccessor view;
        static FileStream stream;

        // Under ProgramData; Create() grants access by SID, not by account
        // name, so it works on any machine and locale.
        public static string Folder {
            get { return Path.Combine(Environment.GetFolderPath(
                               Environment.SpecialFolder.CommonApplicationData), "ZSound"); }
        }
        public static string FilePath {
            get { return Path.Combine(Folder, "engine.shm"); }
        }

        // True when only read access could be had; then control is never written.
        public static bool ReadOnly { get; private set; }

        public static bool IsOpen { get { return view != null; } }

        public static bool Open() {
            // A second Open with the view still mapped does nothing and returns true.
            if (view != null) return true;
            // Open never creates the file; only Create does.
            if (!File.Exists(FilePath)) return false;
            try {
                // This is reset first so that a read-only state left by an earlier Open cannot
                // carry over into this one.
                ReadOnly = false;
                try {
                    stream = new FileStream(FilePath, FileMode.Open, FileAccess.ReadWrite,
                                            FileShare.ReadWrite | FileShare.Delete);
                } catch (UnauthorizedAccessException) {
                    ReadOnly = true;
                    stream = new FileStream(FilePath, FileMode.Open, FileAccess.Read,
                                            FileShare.ReadWrite | FileShare.Delete);
                }
                // A file shorter than Size is refused rather than mapped; Create is what grows the
                // file to full size.
                if (stream.Length < Size) { Close(); return false; }
                var acc = ReadOnly ? MemoryMappedFileAccess.Read : MemoryMappedFileAccess.ReadWrite;
                // The null name makes the map unnamed. The two processes share the file itself,
                // not a named section.
                map = MemoryMappedFile.CreateFromFile(stream, null, Size, acc, null,
                                                      HandleInheritability.None, true);
                view = map.CreateViewAccessor(0, Size, acc);
                // Stamp the header when writable and it is missing or stale.
                if (!ReadOnly &&
                    (view.ReadUInt32(OMagic) != Magic || view.ReadInt32(OVersion) != Version)) {
                    view.Write(OMagic, Magic);
                    view.Write(OVersion, Version);
                }
                return true;
            } catch (IOException) { Close(); return false; }
            catch (UnauthorizedAccessException) { Close(); return false; }
        }

        /// <summary>
        /// Each handle is nulled after disposal, so Close may be called again, or after a failed
        /// Open.
        /// </summary>
        public static void Close() {
            if (view != null) { view.Dispose(); view = null; }
            if (map != null) { map.Dispose(); map = null; }
            if (stream != null) { stream.Dispose(); stream = null; }
        }

        // Publish config. Seqlock: seq odd while writing, even when settled.
        public static void Write(Sound s) {
            if (view == null || ReadOnly) return;
            // If the counter is odd, it is first bumped to even so the write can still go odd then
            // even. For example, 6 becomes 7 and then 8, while an odd 7 becomes 8, then 9 and then
            // 10.
            int seq = view.ReadInt32(OSeq);
            if ((seq & 1) != 0) seq++;
            view.Write(OSeq, seq + 1);                      // odd: writer busy
            // The barrier makes the odd counter visible before any field changes, so a reader sees
            // the writer as busy before anything is torn.
            Thread.MemoryBarrier();
            view.Write(OCfg + CEnabled, s.Enabled ? 1 : 0);
            view.Write(OCfg + CSmart, s.Smart ? 1 : 0);
            view.Write(OCfg + CRoomOn, s.RoomOn ? 1 : 0);
            view.Write(OCfg + CMeasuring, s.Measuring ? 1 : 0);
            view.Write(OCfg + CBoost, s.Boost);
            view.Write(OCfg + CBass, s.Bass);
            view.Write(OCfg + CClarity, s.Clarity);
            view.Write(OCfg + CDialogue, s.Dialogue);
            view.Write(OCfg + CAmbience, s.Ambience);
            view.Write(OCfg + CDynamics, s.Dynamics);
            view.Write(OCfg + CNoise, s.Noise);
            // Both Eq and Room on the Sound must hold at least ten values.
            for (int i = 0; i < 10; i++) {
                view.Write(OCfg + CEq + i * 4, s.Eq[i]);
                view.Write(OCfg + CRoom + i * 4, s.Room[i]);
            }
            Thread.MemoryBarrier();
            view.Write(OSeq, seq + 2);                      // even: settled
            // Flush pushes the mapped pages out to the file on disk.
            view.Flush();
        }

        // Read the meters, retrying while the engine is mid-write.
        public static EngineStatus ReadStatus() {
            // With no view, the default status is returned, and its Fresh is false.
            var st = new EngineStatus();
            if (view == null) return st;
            // After four failed attempts, the fields from the last torn read may remain in st, but
            // Fresh stays false.
            for (int tries = 0; tries < 4; tries++) {
                int seq = view.ReadInt32(StatusOffset + SSeq);
                if ((seq & 1) != 0) { Thread.Sleep(0); continue; }
                Thread.MemoryBarrier();
                long tick = view.ReadInt64(StatusOffset + STick);
                st.InDb = view.ReadSingle(StatusOffset + SIn);
                st.OutDb = view.ReadSingle(StatusOffset + SOut);
                st.Speech = view.ReadSingle(StatusOffset + SSpeech);
                st.LevelDb = view.ReadSingle(StatusOffset + SLevel);
                st.TameDb = view.ReadSingle(StatusOffset + STame);
                st.LimitDb = view.ReadSingle(StatusOffset + SLimit);
                st.Rate = view.ReadInt32(StatusOffset + SRate);
                st.Channels = view.ReadInt32(StatusOffset + SChannels);
                st.Active = view.ReadInt32(StatusOffset + SActive) != 0;
                Thread.MemoryBarrier();
                // An even counter that is unchanged after the reads means no write overlapped
                // them, so the snapshot is whole.
                if (view.ReadInt32(StatusOffset + SSeq) == seq) {
                    // The tick must be nonzero and within 1.5 s of this machine's tick count. With
                    // a tick of 10000 and a clock of 11200 the difference is 1200, so the status
                    // is fresh; at 12000 it is 2000 and the status is stale.
                    st.Fresh = tick != 0 && Math.Abs(Native.TickCount64() - tick) < 1500;
                    return st;
                }
            }
            return st;
        }

        // Creates the folder with explicit, non-inherited rules by SID, makes
        // sure the file exists at full size, and publishes the defaults when
        // the file is new.
        public static void Create(Sound defaults) {
            // Protection is on and inherited rules are not kept, so the folder ends up with only
            // the rules added below.
            var sec = new DirectorySecurity();
            sec.SetAccessRuleProtection(true, false);
            // Every rule inherits to subfolders and files, which is how engine.shm gets them.
            Action<string, FileSystemRights> ace = (sid, rights) => sec.AddAccessRule(
                new FileSystemAccessRule(new SecurityIdentifier(sid), rights,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
            ace("S-1-5-18", FileSystemRights.FullControl);   // SYSTEM
            ace("S-1-5-32-544", FileSystemRights.FullControl); // Administrators
            ace("S-1-5-19", FileSystemRights.Modify);        // LOCAL SERVICE
            ace("S-1-5-32-545", FileSystemRights.Modify);    // Users
            ace("S-1-5-33", FileSystemRights.Modify);        // Service logon
            ace("S-1-15-2-1", FileSystemRights.Modify);      // All application packages
            // Per-service SIDs of the audio services; skipped where not mapped.
            foreach (string svc in new string[] {
                "NT SERVICE\\Audiosrv", "NT SERVICE\\AudioEndpointBuilder" }) {
                try {
                    // Translation throws IdentityNotMappedException when the named service account
                    // is unknown on this machine; that service is then skipped.
                    ace(new NTAccount(svc).Translate(typeof(SecurityIdentifier)).Value,
                        FileSystemRights.Modify);
                } catch (IdentityNotMappedException) { }
            }
            Directory.CreateDirectory(Folder);
            // The rules are applied even when the folder already existed, replacing its earlier
            // rules.
            Directory.SetAccessControl(Folder, sec);
            // This is captured before OpenOrCreate, because that call makes the file exist.
            bool fresh = !File.Exists(FilePath);
            using (var fs = new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                                           FileShare.ReadWrite | FileShare.Delete))
                if (fs.Length < Size) fs.SetLength(Size);
            var fsec = File.GetAccessControl(FilePath);
            // Protection is turned off on the file so that it takes its rules from the folder.
            fsec.SetAccessRuleProtection(false, false);
            File.SetAccessControl(FilePath, fsec);
            // Defaults are published only into a new file, so an existing file keeps its settings.
            // Open also leaves the map open in this process.
            if (fresh && Open()) Write(defaults);
        }
    }
}
