/*
 * Runs as a Windows service that checks a game client process over a heartbeat pipe and signs
 * leases over a second pipe. OnStart checks the service's own hash against the policy, then starts
 * listener threads for both pipes. Handle verifies the client on its first heartbeat. On every
 * heartbeat it runs the process scan, the module and memory-access audits and the code image
 * checks, then replies with a status word and a fresh nonce. Each reply's status is stored in the
 * shared leases map under (pid, start ticks), which Lease reads to build a signed reply. Main also
 * offers install, uninstall and a one-off file classification from the command line.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
namespace ReforgeGuard{
public sealed class Scanner{
 /// <summary>
 /// last is the Stopwatch timestamp of the last full process sweep, results maps a session id to
 /// the match found in that sweep, and cache maps a file key to its verdict.
 /// </summary>
 readonly Policy policy;long last;readonly object gate=new object();readonly Dictionary<string,Cached>cache=new Dictionary<string,Cached>();readonly Dictionary<int,string>results=new Dictionary<int,string>();
 public Scanner(Policy p){policy=p;}
 /// <summary>
 /// The key joins path, length and last-write ticks, so a rewritten file misses the cache. For
 /// example, "C:\a.exe|1024|5000" stops matching once the length changes. A null verdict (no match)
 /// is cached too. Entries live 3 seconds in Stopwatch ticks, and once the cache holds more than
 /// 8192 entries it is emptied whole rather than trimmed.
 /// </summary>
 public string FileVerdict(string file){var i=new FileInfo(file);string k=file+"|"+i.Length+"|"+i.LastWriteTimeUtc.Ticks;Cached old;long now=Stopwatch.GetTimestamp();if(cache.TryGetValue(k,out old)&&old.Expires>now){return old.Match;}string m=Detection.Match(FamilyDetection.ReadImage(file),policy);if(cache.Count>8192)cache.Clear();cache[k]=new Cached{Match=m,Expires=now+3*Stopwatch.Frequency};return m;}
 sealed class Cached{public string Match;public long Expires;}
 public string Scan(int session){
  lock(gate){if(policy.Families.Length==0)return null;long now=Stopwatch.GetTimestamp();
  // Within 3 seconds of the last sweep every caller gets the stored result for its session, so
  // many heartbeat threads share one sweep.
  if(last!=0&&(now-last)/(double)Stopwatch.Frequency<3){string v;return results.TryGetValue(session,out v)?v:null;}
  results.Clear();
  // Processes whose main module cannot be read are skipped by the empty catch. When several
  // processes in one session match, the last one enumerated wins.
  foreach(var p in Process.GetProcesses()){using(p){try{string f=p.MainModule.FileName;string m=FileVerdict(f);if(m!=null)results[p.SessionId]=m;}catch{}}}
  last=now;string r;return results.TryGetValue(session,out r)?r:null;
 }
 }
}
public sealed class GuardService:ServiceBase{
 /// <summary>
 /// pipes lets OnStop dispose listeners that are blocked waiting. moduleAudit is shared by all
 /// sessions, so each module name is logged once per service run. leases is keyed by pid plus start
 /// ticks, so a reused pid does not match an old session.
 /// </summary>
 public const string ServiceId="AlvoNexGuard";public const string Pipe="AlvoNexGuardV1";public const uint Magic=0x31473252;volatile bool stopping;Policy policy;Scanner scanner;readonly List<NamedPipeServerStream> pipes=new List<NamedPipeServerStream>();readonly HashSet<string> moduleAudit=new HashSet<string>();readonly Dictionary<Tuple<int,long>,LeaseSession> leases=new Dictionary<Tuple<int,long>,LeaseSession>();
 [DllImport("kernel32.dll",SetLastError=true,CharSet=CharSet.Unicode)]
 static extern bool MoveFileEx(string existing,string replacement,uint flags);
 public GuardService(){ServiceName=ServiceId;CanStop=true;AutoLog=false;}
 public static string Home{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"AlvoNex Guard");}}
 static string LogHome{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),ServiceId);}}
 /// <summary>
 /// The type lock serialises writers from all threads. Past 2097152 bytes the log is copied over
 /// ".1" and then truncated. Every failure is swallowed, so logging never breaks a caller.
 /// </summary>
 public static void Log(string code,int pid=0){try{lock(typeof(GuardService)){Directory.CreateDirectory(LogHome);string p=Path.Combine(LogHome,"guard.log");if(File.Exists(p)&&new FileInfo(p).Length>2097152)File.Copy(p,p+".1",true);if(File.Exists(p)&&new FileInfo(p).Length>2097152)File.WriteAllText(p,"");File.AppendAllText(p,DateTime.UtcNow.ToString("o")+" "+code+" pid="+pid+Environment.NewLine);}}catch{}}
 /// <summary>
 /// A hash mismatch throws and the service fails to start. Sixteen threads per pipe match the
 /// 16-instance limit that Listen passes when it creates each pipe.
 /// </summary>
 protected override void OnStart(string[] args){policy=Policy.Load(AppDomain.CurrentDomain.BaseDirectory);var p=Process.GetCurrentProcess();if(Hashing.FileHash(p.MainModule.FileName)!=policy.ServiceHash)throw new InvalidDataException("Service binary mismatch");scanner=new Scanner(policy);stopping=false;for(int i=0;i<16;i++){new Thread(()=>Listen(Pipe,Handle)){IsBackground=true}.Start();new Thread(()=>Listen(GuardLeaseWire.Pipe,Lease)){IsBackground=true}.Start();}Log("SERVICE_STARTED",0);}
 /// <summary>
 /// Disposing the pipes makes WaitForConnection throw. Listen catches that, sees stopping set and
 /// does not log.
 /// </summary>
 protected override void OnStop(){stopping=true;lock(pipes){foreach(var p in pipes.ToArray()){try{p.Dispose();}catch{}}}Log("SERVICE_STOPPED",0);}
 static void Random(byte[]b){using(var r=RandomNumberGenerator.Create())r.GetBytes(b);}
 /// <summary>
 /// Reads exactly n bytes. Each partial read must finish within 7000 ms, so a client that stops
 /// sending heartbeats ends its session with an IOException.
 /// </summary>
 static byte[] ReadPacket(System.IO.Stream stream,int n){var b=new byte[n];int x=0;while(x<n){var t=stream.ReadAsync(b,x,n-x);if(!t.Wait(7000))throw new IOException("Pipe heartbeat timeout");int r=t.Result;if(r<=0)throw new IOException("Pipe closed");x+=r;}return b;}
 /// <summary>
 /// The ACL drops inherited rules, denies network logons and allows SYSTEM full control and
 /// authenticated users read/write. Each thread serves one connection at a time. A failure is
 /// logged with the exception type and message, followed by a one-second pause so a repeating error
 /// does not spin. The pipe is always removed from the list and disposed.
 /// </summary>
 void Listen(string name,Action<NamedPipeServerStream> handle){while(!stopping){NamedPipeServerStream pipe=null;try{var s=new PipeSecurity();s.SetAccessRuleProtection(true,false);s.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.NetworkSid,null),PipeAccessRights.FullControl,AccessControlType.Deny));s.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),PipeAccessRights.FullControl,AccessControlType.Allow));s.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid,null),PipeAccessRights.ReadWrite,AccessControlType.Allow));pipe=new NamedPipeServerStream(name,PipeDirection.InOut,16,PipeTransmissionMode.Byte,PipeOptions.Asynchronous,4096,4096,s);lock(pipes)pipes.Add(pipe);pipe.WaitForConnection();handle(pipe);}catch(Exception ex){if(!stopping){Log("SESSION_END_"+ex.GetType().Name+"_"+ex.Message,0);Thread.Sleep(1000);}}finally{if(pipe!=null){lock(pipes)pipes.Remove(pipe);pipe.Dispose();}}}}
 /// <summary>
 /// A heartbeat is 40 bytes: magic at 0, version at 4, pid at 8, guard module base at 12, sequence
 /// at 16, and at 24 the 16-byte nonce from the previous reply. The pid must match the one the
 /// kernel reports for the pipe, and the sequence must equal the number of replies already sent.
 /// The first heartbeat alone verifies the client. Single throws unless exactly one module has the
 /// client image path and exactly one guard DLL sits at the reported base. The policy loaded from
 /// the client's folder must carry the service hash, and the 64 hex characters of the client hash
 /// become the lease's 32 bytes.
 /// </summary>
 void Handle(NamedPipeServerStream pipe){uint pid;if(!Native.GetNamedPipeClientProcessId(pipe.SafePipeHandle,out pid)||pid==0)throw new IOException("Client PID");var nonce=new byte[16];uint sequence=0;IntPtr handle=IntPtr.Zero;Process client=null;bool verified=false;long started=0;ImageMonitor clientImage=null;ImageMonitor moduleImage=null;DateTime modules=DateTime.MinValue;int mismatchStreak=0;Policy loaded=null;DateTime accessChecked=DateTime.MinValue;var observedAccess=new HashSet<string>();var accessStreaks=new Dictionary<int,int>();ModuleAdmission admission=null;UnsignedMemoryWriterAudit writerAudit=null;LeaseSession lease=null;try{while(!stopping){var pk=ReadPacket(pipe,40);uint m=BitConverter.ToUInt32(pk,0);uint version=BitConverter.ToUInt32(pk,4);uint packetPid=BitConverter.ToUInt32(pk,8);uint baseAddress=BitConverter.ToUInt32(pk,12);uint seq=BitConverter.ToUInt32(pk,16);if(m!=Magic||version!=1||packetPid!=pid||seq!=sequence||!pk.Skip(24).SequenceEqual(nonce))throw new InvalidDataException("Invalid heartbeat");uint response=0;bool warnOnly=false;if(!verified){client=Process.GetProcessById((int)pid);started=client.StartTime.ToUniversalTime().Ticks;var image=client.MainModule.FileName;if(!string.Equals(Path.GetFileName(image),"R2ClientRU.exe",StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Not game client");var mods=Native.Modules((int)pid);var clientModule=mods.Single(x=>string.Equals(x.path,image,StringComparison.OrdinalIgnoreCase));var dll=mods.Single(x=>string.Equals(x.name,"AlvoNexGuard.dll",StringComparison.OrdinalIgnoreCase)&&x.address.ToInt64()==(long)(ulong)baseAddress);if(Path.GetDirectoryName(dll.path)!=Path.GetDirectoryName(image))throw new InvalidDataException("Wrong module directory");handle=Native.OpenProcess(0x1001|0x0010,false,(int)pid);if(handle==IntPtr.Zero)throw new IOException("Client handle");loaded=Policy.Load(Path.GetDirectoryName(image));if(loaded.ServiceHash!=policy.ServiceHash)throw new InvalidDataException("Service update required");if(loaded.ModuleTrust!=null)admission=new ModuleAdmission(loaded.ModuleTrust);if(loaded.WarnUnsignedMemoryWriters||loaded.BanUnsignedMemoryWriters)writerAudit=new UnsignedMemoryWriterAudit(loaded.TrustedMemoryReaders,loaded.MemoryWriters);clientImage=new ImageMonitor(handle,(uint)clientModule.address.ToInt64(),image,loaded.Client);moduleImage=new ImageMonitor(handle,baseAddress,dll.path,loaded.Module);verified=true;Log("SESSION_VERIFIED",(int)pid);lease=new LeaseSession{ClientHash=Enumerable.Range(0,32).Select(i=>Convert.ToByte(loaded.Client.Hash.Substring(i*2,2),16)).ToArray(),Verified=DateTime.UtcNow.Ticks};}
 // A scan hit in the client's session sets status 1.
 var f=scanner.Scan(client.SessionId);if(f!=null){response=1;Log(f,(int)pid);}
 // The module check's result is used only if the scan set nothing. Logs carry the first 16
 // characters of Hashing.Bytes of the file name, not the name itself.
 if(admission!=null){var mt=admission.Check((int)pid,r=>Log("MODULE_"+r.Reason+"_"+Hashing.Bytes(Encoding.UTF8.GetBytes(Path.GetFileName(r.Path))).Substring(0,16),(int)pid));if(response==0)response=mt;}
   // This block runs at most every 3 seconds. Each owner and mask pair, for example owner 4321
   // with mask 10 giving "4321_10", is logged once per session.
   if(DateTime.UtcNow>=accessChecked){accessChecked=DateTime.UtcNow.AddSeconds(3);var owners=new HashSet<int>();var passive=MemoryAccessAudit.Observe((int)pid);foreach(var access in passive){var ownerKey=access.OwnerPid+"_"+access.Access.ToString("x");if(observedAccess.Add(ownerKey))Log("MEMORY_ACCESS_OBSERVED_"+ownerKey,(int)pid);owners.Add(access.OwnerPid);}
     // Storage callbacks are passed only in ban mode. Otherwise they stay null and the writer
     // audit runs without storing reports.
     Func<int,string,bool> store=null;Func<ProgramEvidence,bool> receipt=null;if(loaded.BanUnsignedMemoryWriters){store=(owner,hash)=>MemoryWriterReport.Store((int)pid,started,hash);receipt=ProgramEvidenceReceipt.Store;}
     // A flagged writer does not change the status. It only sets warnOnly from the warn flag,
     // which changes the reply when nothing else is wrong.
     if(writerAudit!=null){foreach(int flagged in writerAudit.Confirm(passive,Stopwatch.GetTimestamp(),store,(owner,result)=>Log("MEMORY_WRITER_"+new JavaScriptSerializer().Serialize(new{owner,path=result.Path,hash=result.Hash,decision=result.Decision,reason=result.Reason,publisher=result.Publisher,signature=result.SignatureStatus}),(int)pid),receipt,(int)pid,started)){warnOnly=loaded.WarnUnsignedMemoryWriters;Log("UNAPPROVED_MEMORY_WRITER_OWNER_"+flagged,(int)pid);}}
     // Owners missing from this round lose their count, so a streak counts consecutive 3-second
     // rounds only.
     foreach(var removed in accessStreaks.Keys.Where(v=>!owners.Contains(v)).ToArray())accessStreaks.Remove(removed);
     // old>=1 means the owner was also seen in the previous round. Seen in round 1, the count goes
     // to 1 and nothing happens; seen again in round 2, old is 1 and an untrusted owner sets
     // status 4, overriding any earlier value.
     foreach(var owner in owners){int old;accessStreaks.TryGetValue(owner,out old);accessStreaks[owner]=old+1;if(loaded.RejectUntrustedMemoryAccess&&old>=1&&!MemoryAccessAudit.IsTrusted(owner,client.SessionId,loaded,(int)pid)){response=4;Log("UNAPPROVED_MEMORY_ACCESS_OWNER_"+owner,(int)pid);Log("UNAPPROVED_MEMORY_ACCESS",(int)pid);}}}
 // A mismatch in either image counts toward the streak. Two heartbeats in a row give status 2, and
 // one clean heartbeat resets the streak. If the client image throws, the module image is not
 // checked that round. Any other exception type ends the session.
 try{clientImage.Tick();moduleImage.Tick();mismatchStreak=0;}catch(InvalidDataException){mismatchStreak++;Log("CODE_MISMATCH",(int)pid);if(mismatchStreak>=2)response=2;}
 // Every 30 seconds the client's module names are lowercased and logged once across all sessions.
 // Names containing any of the three listed substrings are skipped.
 if(DateTime.UtcNow>=modules){modules=DateTime.UtcNow.AddSeconds(30);foreach(var module in Native.Modules((int)pid)){var moduleKey=module.name.ToLowerInvariant();if(moduleKey.Contains("obs")||moduleKey.Contains("discord")||moduleKey.Contains("rtss"))continue;lock(moduleAudit){if(moduleAudit.Add(moduleKey))Log("MODULE_OBSERVED_"+Hashing.Bytes(Encoding.UTF8.GetBytes(moduleKey)).Substring(0,16),(int)pid);}}}
 // The 28-byte reply is magic, status, the new nonce the next heartbeat must echo, and 2000 at
 // offset 24. A non-zero status gets the high bit set, so 2 goes out as 0x80000002, and warn-only
 // with no other status gives 0x80000004. The lease is updated only after the reply is written, so
 // a lease reports the status last sent.
 Random(nonce);var reply=new byte[28];Buffer.BlockCopy(BitConverter.GetBytes(Magic),0,reply,0,4);Buffer.BlockCopy(BitConverter.GetBytes(response==0?0U:response|0x80000000U),0,reply,4,4);Buffer.BlockCopy(nonce,0,reply,8,16);Buffer.BlockCopy(BitConverter.GetBytes(2000),0,reply,24,4);if(response==0&warnOnly)Buffer.BlockCopy(BitConverter.GetBytes(0x80000004U),0,reply,4,4);pipe.Write(reply,0,reply.Length);pipe.Flush();lock(leases){lease.Response=BitConverter.ToUInt32(reply,4);leases[Tuple.Create((int)pid,started)]=lease;}sequence++;if(response!=0)Log("WARNING_ONLY_"+response,(int)pid);}
 }finally{if(lease!=null)lock(leases)leases.Remove(Tuple.Create((int)pid,started));if(handle!=IntPtr.Zero)Native.CloseHandle(handle);if(client!=null)client.Dispose();}}
 /// <summary>
 /// What a verified client session attests in a lease: the approved client image hash, when the
 /// session was verified (UTC ticks) and the status word of the last heartbeat reply.
 /// </summary>
 internal sealed class LeaseSession{public byte[] ClientHash;public long Verified;public uint Response;}
 /// <summary>
 /// Without the release credential embedded in a release build there is no key, Authenticate
 /// throws and the lease session ends with no reply.
 /// </summary>
 static byte[] LeaseKey(){using(var s=typeof(GuardService).Assembly.GetManifestResourceStream("ReforgeGuard.LeaseKey")){if(s==null||s.Length!=32)return null;var k=new byte[32];return s.Read(k,0,32)==32?k:null;}}
 /// <summary>
 /// Serves one request per connection. An unknown session or a malformed request throws, so Listen
 /// logs the refusal and disposes the pipe without writing a reply.
 /// </summary>
 void Lease(NamedPipeServerStream pipe){var reply=Lease(LeaseKey(),ReadPacket(pipe,GuardLeaseWire.RequestSize),(p,t)=>{LeaseSession v;lock(leases)return leases.TryGetValue(Tuple.Create(p,t),out v)?v:null;});if(reply==null)throw new InvalidDataException("Lease refused");pipe.Write(reply,0,reply.Length);pipe.Flush();}
 /// <summary>
 /// Answers only an "R2LIVE01" request for a verified session. The 136-byte signed part is
 /// "R2LEASE2" at 0, the request's ticket hash at 8 (32 bytes), nonce at 40 (32), pid at 72 (4) and
 /// start ticks at 76 (8), the client image hash at 84 (32), verified-at ticks at 116 (8), the last
 /// heartbeat status at 124 (4) and the issue time in UTC ticks at 128 (8). The 32-byte tag from
 /// GuardLeaseWire.Authenticate follows it, 168 bytes in all.
 /// </summary>
 internal static byte[] Lease(byte[] key,byte[] request,Func<int,long,LeaseSession> find){if(request.Length!=GuardLeaseWire.RequestSize||Encoding.ASCII.GetString(request,0,8)!="R2LIVE01")return null;var s=find(BitConverter.ToInt32(request,72),BitConverter.ToInt64(request,76));if(s==null)return null;var signed=new byte[136];Buffer.BlockCopy(Encoding.ASCII.GetBytes("R2LEASE2"),0,signed,0,8);Buffer.BlockCopy(request,8,signed,8,76);Buffer.BlockCopy(s.ClientHash,0,signed,84,32);Buffer.BlockCopy(BitConverter.GetBytes(s.Verified),0,signed,116,8);Buffer.BlockCopy(BitConverter.GetBytes(s.Response),0,signed,124,4);Buffer.BlockCopy(BitConverter.GetBytes(DateTime.UtcNow.Ticks),0,signed,128,8);var reply=new byte[GuardLeaseWire.ReplySize];Buffer.BlockCopy(signed,0,reply,0,136);Buffer.BlockCopy(GuardLeaseWire.Authenticate(key,GuardLeaseWire.BuildId,request,signed),0,reply,136,32);return reply;}
 /// <summary>
 /// The running installer must hash to the policy's service hash. The install folder drops
 /// inherited rules and gives SYSTEM and Administrators full control and Users read and execute,
 /// inherited by everything inside. The executable is copied only when it is missing or differs,
 /// and the service is stopped first; a missing service shows up as InvalidOperationException,
 /// which is ignored. Policy files are written to ".new" and then swapped in. sc create runs only
 /// when reading the service status fails, and the binPath carries escaped quotes around the target
 /// path.
 /// </summary>
 public static void Install(string source){if(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator))throw new UnauthorizedAccessException("Administrator required");string current=Path.GetFullPath(Process.GetCurrentProcess().MainModule.FileName);var p=Policy.Load(source);if(Hashing.FileHash(current)!=p.ServiceHash)throw new InvalidDataException("Installer mismatch");Directory.CreateDirectory(Home);var acl=new DirectorySecurity();acl.SetAccessRuleProtection(true,false);foreach(var rule in new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid})acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(rule,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null),FileSystemRights.ReadAndExecute,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));new DirectoryInfo(Home).SetAccessControl(acl);string target=Path.Combine(Home,"AlvoNexGuard.exe");if(!File.Exists(target)||Hashing.FileHash(target)!=p.ServiceHash){try{using(var existing=new ServiceController(ServiceId)){if(existing.Status!=ServiceControllerStatus.Stopped){existing.Stop();existing.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(15));}}}catch(InvalidOperationException){}File.Copy(current,target,true);}foreach(string name in new[]{"guard-policy.json","guard-policy.sig"}){string destination=Path.Combine(Home,name);byte[] data=File.ReadAllBytes(Path.Combine(source,name));string staged=destination+".new";File.WriteAllBytes(staged,data);if(File.Exists(destination))File.Replace(staged,destination,null);else File.Move(staged,destination);}if(Hashing.FileHash(target)!=p.ServiceHash)throw new InvalidDataException("Installed mismatch");using(var svc=new ServiceController(ServiceId)){try{var unused=svc.Status;}catch(InvalidOperationException){RunSc("create AlvoNexGuard binPath= \""+"\\\""+target+"\\\""+"\" start= auto DisplayName= \"AlvoNex Guard\"");}RunSc("description AlvoNexGuard \"AlvoNex client integrity and prohibited bot detection.\"");if(svc.Status!=ServiceControllerStatus.Running){svc.Start();svc.WaitForStatus(ServiceControllerStatus.Running,TimeSpan.FromSeconds(15));}}using(var uninstall=Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AlvoNexGuard")){uninstall.SetValue("DisplayName","AlvoNex Guard");uninstall.SetValue("DisplayVersion","1.0.0");uninstall.SetValue("Publisher","AlvoNex");uninstall.SetValue("InstallLocation",Home);uninstall.SetValue("UninstallString","\""+target+"\" --uninstall");uninstall.SetValue("NoModify",1);uninstall.SetValue("NoRepair",1);}}
 /// <summary>
 /// A non-administrator call relaunches this executable elevated with --uninstall and fails if that
 /// run exits non-zero. A file that cannot be deleted is renamed to a unique name and handed to
 /// MoveFileEx. If the rename also fails, the file is left and a log entry is written.
 /// </summary>
 public static void Uninstall(){if(!new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)){var elevated=new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName,"--uninstall");elevated.UseShellExecute=true;elevated.Verb="runas";using(var proc=Process.Start(elevated)){proc.WaitForExit();if(proc.ExitCode!=0)throw new IOException("Guard removal failed");}return;}using(var svc=new ServiceController(ServiceId)){try{if(svc.Status!=ServiceControllerStatus.Stopped){svc.Stop();svc.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(15));}}catch(InvalidOperationException){}}RunSc("delete AlvoNexGuard");Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\AlvoNexGuard",false);foreach(string name in new[]{"guard-policy.json","guard-policy.sig","AlvoNexGuard.exe"}){string path=Path.Combine(Home,name);if(File.Exists(path)){try{File.Delete(path);}catch(Exception e)when(e is IOException||e is UnauthorizedAccessException){try{string removed=path+".removed-"+Guid.NewGuid().ToString("N");File.Move(path,removed);MoveFileEx(removed,null,4);}catch(IOException){Log("SELF_FILE_REMAINS_AFTER_UNINSTALL",0);}}}}}
 /// <summary>
 /// sc.exe is taken from the system directory. A non-zero exit code throws, with the code in the
 /// message.
 /// </summary>
 static void RunSc(string args){var i=new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,"sc.exe"),args);i.UseShellExecute=false;i.CreateNoWindow=true;using(var p=Process.Start(i)){p.WaitForExit();if(p.ExitCode!=0)throw new IOException("Service installation failed: "+p.ExitCode);}}
 /// <summary>
 /// The argument patterns are --install with a source folder, --uninstall, and --classify with a
 /// file, which prints the matched family or CLEAN. Anything else runs the service. Any exception
 /// is logged by type name and returns exit code 1.
 /// </summary>
 public static int Main(string[] args){try{if(args.Length==2&&args[0]=="--install"){Install(Path.GetFullPath(args[1]));return 0;}if(args.Length==1&&args[0]=="--uninstall"){Uninstall();return 0;}if(args.Length==2&&args[0]=="--classify"){var p=Policy.Load(AppDomain.CurrentDomain.BaseDirectory);Console.WriteLine(Detection.Match(FamilyDetection.ReadImage(args[1]),p)??"CLEAN");return 0;}ServiceBase.Run(new GuardService());return 0;}catch(Exception ex){Log("START_FAILED_"+ex.GetType().Name,0);Console.Error.WriteLine(ex.Message);return 1;}}
}
}
