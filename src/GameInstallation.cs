/*
 * Installs the game data for the launcher and records that the install is done. Source and
 * NeedsSource look for a disc image or a loose default.xbe in an assets folder that sits beside
 * root, and ImportIso can copy a chosen ISO there. Install checks the extracted default.xbe
 * against a fixed SHA-1, runs the shader preparation tool and then writes two receipts. Ready
 * compares those receipts with a fresh fingerprint and fresh hashes. Install and UpdateWorker.Main
 * take the same named local mutex, so neither proceeds while the other holds it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;

namespace PrecogEdition {
    public static class GameInstallation {
        /// <summary>
        /// Lowercase hex SHA-1 that ValidateSource requires the extracted default.xbe to match.
        /// </summary>
        private const string XbeHash = "3ebd5be4c69767b9c3e690d0483faca4d5efa36f";
        /// <summary>
        /// Holds the State fingerprint captured before shader preparation, and Ready requires an
        /// exact match with State.
        /// </summary>
        private static string Receipt(string root) { return Path.Combine(root, "cache", "launcher-install-v1.txt"); }
        /// <summary>
        /// BitConverter yields "AB-CD-…", so the dashes are removed and the result lowercased to
        /// match the format of XbeHash.
        /// </summary>
        private static string Hash(string path) { using (var sha=SHA1.Create()) using (var s=File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(s)).Replace("-","").ToLowerInvariant(); }
        /// <summary>
        /// A loose default.xbe takes priority; otherwise exactly one .iso must exist. For root
        /// C:\G\GameData, assets resolves to C:\G\assets.
        /// </summary>
        private static string Source(string root) {
            var assets=Path.Combine(Directory.GetParent(Path.GetFullPath(root)).FullName,"assets");
            if(!Directory.Exists(assets))throw new IOException("Put your supported Xbox ISO in the assets folder beside the launcher.");
            var xbe=Path.Combine(assets,"default.xbe");
            if(File.Exists(xbe))return xbe;
            var images=Directory.GetFiles(assets).Where(p=>Path.GetExtension(p).Equals(".iso",StringComparison.OrdinalIgnoreCase)).ToArray();
            if(images.Length!=1)throw new IOException(images.Length==0?"Put your supported Xbox ISO in the assets folder beside the launcher.":"Keep one Xbox ISO in assets for installation, then retry.");
            return images[0];
        }
        /// <summary>
        /// Mirrors Source without throwing, but unlike Source it treats several ISOs as a present
        /// source and returns false.
        /// </summary>
        public static bool NeedsSource(string root){
            var assets=Path.Combine(Directory.GetParent(Path.GetFullPath(root)).FullName,"assets");
            if(!Directory.Exists(assets))return true;
            if(File.Exists(Path.Combine(assets,"default.xbe")))return false;
            return !Directory.GetFiles(assets).Any(p=>Path.GetExtension(p).Equals(".iso",StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// Refuses to run when any source already exists, and validates the image both before and
        /// after copying it.
        /// </summary>
        public static void ImportIso(string root,string selected,Action<string> progress,System.Threading.CancellationToken cancel){
            if(!NeedsSource(root))throw new IOException("A game source is already in assets. Installation will not overwrite it.");
            if(!Path.GetExtension(selected).Equals(".iso",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Select an Xbox ISO (.iso).");
            progress("Verifying selected Xbox ISO…");cancel.ThrowIfCancellationRequested();ValidateSource(selected);
            var assets=Path.Combine(Directory.GetParent(Path.GetFullPath(root)).FullName,"assets");Directory.CreateDirectory(assets);
            var destination=Path.Combine(assets,Path.GetFileName(selected));
            // The GUID name together with CreateNew keeps the copy from clashing with existing
            // files; the finally removes the temp file on failure or cancellation.
            var temp=Path.Combine(assets,".precog-import-"+Guid.NewGuid().ToString("N")+".tmp");
            try{using(var source=new FileStream(selected,FileMode.Open,FileAccess.Read,FileShare.Read))
                using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
                    // Uses a 4 MiB buffer. For a 400 MiB image the first chunk gives 1%, and
                    // progress fires only when the whole percent changes, because last starts at
                    // -1.
                    var buffer=new byte[4<<20];long copied=0,last=-1;int read;
                    while((read=source.Read(buffer,0,buffer.Length))>0){cancel.ThrowIfCancellationRequested();output.Write(buffer,0,read);copied+=read;
                        var percent=copied*100/source.Length;if(percent!=last){progress("Copying ISO to assets: "+percent+"%");last=percent;}}
                    // Flush(true) pushes the data to disk before the copy is re-read and moved.
                    output.Flush(true);}
                // Hashes the copy itself, so only a copy whose extracted default.xbe matches is
                // given its final name.
                cancel.ThrowIfCancellationRequested();ValidateSource(temp);
                File.Move(temp,destination);
            }finally{if(File.Exists(temp))File.Delete(temp);}
        }
        /// <summary>
        /// Produces one line per file as fullpath|length|last-write ticks. The .hlsl files are
        /// sorted ordinally so the string is stable; a missing file or folder throws an
        /// IOException.
        /// </summary>
        private static string State(string root) {
            var files=new System.Collections.Generic.List<string> {
                Source(root),Path.Combine(root,"MinorityReport.exe"),Path.Combine(root,"MinorityReport.dll"),
                Path.Combine(root,"Precog Shader Prep.exe"),Path.Combine(Environment.SystemDirectory,"d3dcompiler_47.dll")
            };
            files.AddRange(Directory.GetFiles(Path.Combine(root,"shader-sources"),"*.hlsl").OrderBy(p=>p,StringComparer.Ordinal));
            return string.Join("\n",files.Select(p=>{var f=new FileInfo(p);return f.FullName+"|"+f.Length+"|"+f.LastWriteTimeUtc.Ticks;}));
        }
        /// <summary>
        /// Errors from missing receipts or missing files in State count as not ready.
        /// </summary>
        public static bool Ready(string root) { try { return File.ReadAllText(Receipt(root))==State(root) && File.ReadAllText(Path.Combine(root,"cache","shader-install-v1.txt")).Trim()==ShaderIdentity(root);} catch(IOException){return false;} catch(UnauthorizedAccessException){return false;} }
        /// <summary>
        /// Uses content hashes, not timestamps, of the prep tool and the compiler DLL, with a
        /// version prefix.
        /// </summary>
        private static string ShaderIdentity(string root){return "v1:"+Hash(Path.Combine(root,"Precog Shader Prep.exe"))+":"+Hash(Path.Combine(Environment.SystemDirectory,"d3dcompiler_47.dll"));}
        /// <summary>
        /// Loops because FileStream.Read may return fewer bytes than asked; the check is written as
        /// offset &gt; Length - count to avoid overflow.
        /// </summary>
        private static byte[] Read(FileStream file,long offset,int count){if(offset<0||count<0||offset>file.Length-count)throw new InvalidDataException("Truncated Xbox image.");file.Position=offset;var b=new byte[count];for(int n=0;n<count;){int r=file.Read(b,n,count-n);if(r==0)throw new EndOfStreamException();n+=r;}return b;}
        public static byte[] ReadDiscXbe(string path){
            // Tries two base offsets. At each, the 2048-byte sector 64 KiB in must carry the same
            // 20-byte marker at bytes 0 and 2028, and its bytes 20 and 24 give the root
            // directory's sector and size.
            using(var f=File.OpenRead(path)){foreach(long start in new[]{0L,405798912L}){if(f.Length<start+65536+2048)continue;var pvd=Read(f,start+65536,2048);if(System.Text.Encoding.ASCII.GetString(pvd,0,20)!="MICROSOFT*XBOX*MEDIA"||System.Text.Encoding.ASCII.GetString(pvd,2028,20)!="MICROSOFT*XBOX*MEDIA")continue;
                uint rootSector=BitConverter.ToUInt32(pvd,20),rootSize=BitConverter.ToUInt32(pvd,24);if(rootSize<14||rootSize>16<<20)throw new InvalidDataException("Invalid Xbox root directory.");var root=Read(f,start+rootSector*2048L,(int)rootSize);
                // Entries form a tree walked with an explicit stack. The visited set turns a
                // repeated offset into an error rather than an endless loop.
                var stack=new System.Collections.Generic.Stack<int>();var visited=new System.Collections.Generic.HashSet<int>();stack.Push(0);
                while(stack.Count>0){int p=stack.Pop();if(!visited.Add(p))throw new InvalidDataException("Cyclic Xbox directory.");
                    if(p<0||p>root.Length-14)throw new InvalidDataException("Invalid Xbox directory offset.");
                    // Child offsets are in 4-byte units, so left=3 means offset 12; zero means no
                    // child, and 0xFFFF marks an empty slot that is skipped. Byte 13 is the name
                    // length.
                    int left=BitConverter.ToUInt16(root,p),right=BitConverter.ToUInt16(root,p+2);if(left==0xffff)continue;int len=root[p+13];
                    if(p+14+len>root.Length)throw new InvalidDataException("Invalid Xbox filename.");
                    if(left!=0)stack.Push(left*4);if(right!=0)stack.Push(right*4);
                    // Entries with attribute bit 0x10 are skipped; the name at p+14 is compared
                    // case-insensitively.
                    if((root[p+12]&0x10)==0&&System.Text.Encoding.ASCII.GetString(root,p+14,len).Equals("default.xbe",StringComparison.OrdinalIgnoreCase)){
                        // The size is capped at 64 MiB so the int cast stays bounded. The data
                        // starts at start + sector*2048, so sector 100 at base 0 is byte 204800.
                        uint size=BitConverter.ToUInt32(root,p+8);if(size==0||size>64<<20)throw new InvalidDataException("Invalid Xbox executable size.");
                        return Read(f,start+BitConverter.ToUInt32(root,p+4)*2048L,(int)size);}
                }}
            }throw new InvalidDataException("No default.xbe found in this Xbox ISO.");
        }
        /// <summary>
        /// A .xbe path is read directly under the same 64 MiB limit; any other extension is parsed
        /// as a disc image.
        /// </summary>
        public static void ValidateSource(string source){
            byte[] xbe;
            if(Path.GetExtension(source).Equals(".xbe",StringComparison.OrdinalIgnoreCase)){if(new FileInfo(source).Length>64<<20)throw new InvalidDataException("Invalid Xbox executable size.");xbe=File.ReadAllBytes(source);}
            else xbe=ReadDiscXbe(source);
            using(var sha=SHA1.Create())if(BitConverter.ToString(sha.ComputeHash(xbe)).Replace("-","").ToLowerInvariant()!=XbeHash)
                throw new InvalidDataException("This disc is not the supported Minority Report revision. Installation was not completed.");
        }
        /// <summary>
        /// Writes to a temp file beside the target, then replaces or moves it, so the target holds
        /// either the old text or the whole new text. UTF-8 is used without a BOM.
        /// </summary>
        private static void AtomicText(string path,string value){var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
            try{File.WriteAllText(temp,value,new System.Text.UTF8Encoding(false));
                if(File.Exists(path))File.Replace(temp,path,null);else File.Move(temp,path);}
            finally{if(File.Exists(temp))File.Delete(temp);}}
        public static void Install(string root,Action<string> progress,System.Threading.CancellationToken cancel,string selectedIso=null) {
            // WaitOne(0) never blocks. An AbandonedMutexException still hands ownership to this
            // thread, so it counts as acquired.
            using(var installGate=new System.Threading.Mutex(false,@"Local\MinorityReportPrecogLaunchGate")){bool acquired;try{acquired=installGate.WaitOne(0);}catch(System.Threading.AbandonedMutexException){acquired=true;}
                if(!acquired)throw new IOException("Another launch or installation is active.");try{
            if(Launcher.GameRunning())throw new IOException("Close the game before installing.");
            var missing=Launcher.MissingBuild(root);
            if(missing!=null)throw new IOException(missing);
            if(selectedIso!=null)ImportIso(root,selectedIso,progress,cancel);

            progress("Verifying your Xbox game…");
            cancel.ThrowIfCancellationRequested();
            // Captured before validation and shader preparation, then compared again afterwards,
            // so files changed during setup abort rather than being recorded.
            var stateBeforeSetup=State(root);
            ValidateSource(Source(root));
            cancel.ThrowIfCancellationRequested();

            Directory.CreateDirectory(Path.Combine(root,"cache"));Directory.CreateDirectory(Path.Combine(root,"logs"));
            // Both receipts are removed up front, so an interrupted install leaves Ready false.
            if(File.Exists(Receipt(root)))File.Delete(Receipt(root));
            var shaderReceipt=Path.Combine(root,"cache","shader-install-v1.txt");if(File.Exists(shaderReceipt))File.Delete(shaderReceipt);
            progress("Preparing shaders…");
            var psi=new ProcessStartInfo(Path.Combine(root,"Precog Shader Prep.exe"),ReleaseUpdate.Quote(root)){WorkingDirectory=root,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
            using(var log=new StreamWriter(Path.Combine(root,"logs","launcher-install.log"),false)){
                Action stopPrep=null;
                using(var p=Process.Start(psi)){ if(p==null)throw new IOException("Shader preparation could not start.");
                    stopPrep=()=>{try{if(!p.HasExited)p.Kill();}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}};
                    // Stderr is read asynchronously while stdout is read line by line, so a full
                    // stderr pipe cannot stall the child. Cancellation kills the process, which
                    // ends the stdout loop.
                    using(cancel.Register(stopPrep)){var stderr=p.StandardError.ReadToEndAsync();string line;while((line=p.StandardOutput.ReadLine())!=null){log.WriteLine(line);log.Flush();progress(line.StartsWith("Prepared shader ")?line:"Preparing shaders…");}
                    // Cancellation is checked before the exit code, so a killed process reports
                    // cancellation instead of a failure.
                    p.WaitForExit();var err=stderr.GetAwaiter().GetResult();log.Write(err);log.Flush();cancel.ThrowIfCancellationRequested();if(p.ExitCode!=0)throw new IOException("Shader preparation failed. Retry installation; details are in GameData/logs/launcher-install.log. "+err);}
                }
            }
            cancel.ThrowIfCancellationRequested();
            if(State(root)!=stateBeforeSetup)throw new IOException("Game or installation files changed during setup. Retry installation.");
            // Ready needs both receipts; the install receipt is written last.
            AtomicText(shaderReceipt,ShaderIdentity(root)+"\n");
            // Writes the pre-setup fingerprint, which has just been confirmed equal to the current
            // state.
            AtomicText(Receipt(root),stateBeforeSetup);
            progress("Installation complete. Select Play Game.");
                } finally { installGate.ReleaseMutex(); }
            }
        }
    }

    public static class UpdateWorker {
        /// <summary>
        /// Expects the package folder and the parent launcher PID. It waits up to 60 seconds for
        /// that process to exit; an ArgumentException means the process is already gone.
        /// </summary>
        [STAThread]
        public static int Main(string[] args){
            try{
                if(args.Length!=2)throw new IOException("Update must be started from the launcher.");
                var package=Path.GetFullPath(args[0]);var parent=int.Parse(args[1]);
                try{using(var p=Process.GetProcessById(parent))if(!p.WaitForExit(60000))throw new IOException("Close the launcher before updating.");}catch(ArgumentException){}
                using(var gate=new System.Threading.Mutex(false,@"Local\MinorityReportPrecogLaunchGate")){
                    bool acquired;try{acquired=gate.WaitOne(0);}catch(System.Threading.AbandonedMutexException){acquired=true;}
                    if(!acquired)throw new IOException("The game or an installation is active.");
                    // The callback passed to Apply rejects a running game; the mutex is released
                    // even if Apply throws.
                    try{ReleaseUpdate.Apply(package,()=>{ if(Launcher.GameRunning())throw new IOException("Close the game before updating.");});}finally{gate.ReleaseMutex();}
                }
                // On success the launcher is started from the package folder and the worker
                // returns 0. Any exception shows a message box and returns 1.
                Process.Start(new ProcessStartInfo(Path.Combine(package,"Precog Edition Launcher.exe")){WorkingDirectory=package,UseShellExecute=true});
                return 0;
            }catch(Exception ex){MessageBox.Show("Update not completed: "+ex.Message+"\nRestart the launcher to recover. Your assets and saves are preserved.","Precog Edition update",MessageBoxButton.OK,MessageBoxImage.Error);return 1;}
        }
    }
}
