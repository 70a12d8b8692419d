/*
 * Unpacks an embedded zip into a new temp folder, runs the setup executable found inside it and
 * returns that process's exit code. Extract checks the resource length and digest, validates every
 * entry's path and size while writing it, then hashes the inner setup and manifest from disk. Any
 * failed check throws through Need to Main's catch, and the folder is deleted afterwards whatever
 * the outcome.
 */
using System;
[assembly:System.Reflection.AssemblyVersion(InstallerIdentity.AssemblyVersion)]
static class NativeSingleSetup {
 /// <summary>
 /// Each validation goes through here, so a failed check becomes an IOException whose message Main
 /// reports.
 /// </summary>
 static void Need(bool b,string m){if(!b)throw new System.IO.IOException(m);} 
 /// <summary>
 /// Produces lowercase hex without dashes to match the constants, hashing from the stream's current
 /// position to its end.
 /// </summary>
 static string Hash(System.IO.Stream s){using(var h=System.Security.Cryptography.SHA256.Create()){return BitConverter.ToString(h.ComputeHash(s)).Replace("-","").ToLowerInvariant();}}
 static string HashFile(string p){using(var s=System.IO.File.OpenRead(p))return Hash(s);}
 static void Extract(string target){
  using(var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("GarroNia.Torrent.Release")){
   Need(s!=null&&s.CanSeek&&s.Length==InstallerIdentity.Bytes,"Pacote de instalacao incompleto.");
   Need(Hash(s)==InstallerIdentity.ArchiveSha256,"Integridade do pacote invalida.");
   // Hashing left the stream at its end, so it is rewound before the zip reader uses it.
   s.Position=0;
   using(var z=new System.IO.Compression.ZipArchive(s,System.IO.Compression.ZipArchiveMode.Read,false)){
    Need(z.Entries.Count>0&&z.Entries.Count<1024,"Arquivo invalido.");
    var seen=new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);long total=0;int files=0;
    foreach(var e in z.Entries){
     // A leading ./ is dropped, and an entry that was only ./ becomes empty and is skipped.
     var name=e.FullName;if(name.StartsWith("./",StringComparison.Ordinal))name=name.Substring(2);if(name=="")continue;
     // A trailing slash marks a directory; removing it lets directory and file names share the
     // same checks and duplicate set.
     bool dir=name.EndsWith("/",StringComparison.Ordinal);name=name.TrimEnd('/');
     Need(name.Length>0&&name.Length<240&&!name.Contains("\\")&&!name.Contains(":"),"Caminho invalido no pacote.");
     foreach(var part in name.Split('/'))Need(part.Length>0&&part!="."&&part!=".."&&!part.EndsWith(".")&&!part.EndsWith(" "),"Caminho invalido no pacote.");
     // The set ignores case, so names differing only in case count as duplicates.
     Need(seen.Add(name),"Entrada duplicada.");
     var path=System.IO.Path.GetFullPath(System.IO.Path.Combine(target,name.Replace('/',System.IO.Path.DirectorySeparatorChar)));
     // Appending the separator stops a sibling folder such as target plus a suffix from passing
     // the prefix test.
     Need(path.StartsWith(target+System.IO.Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase),"Entrada fora da pasta de instalacao.");
     if(dir){System.IO.Directory.CreateDirectory(path);continue;}
     Need(e.Length>0&&e.Length<=600000000,"Tamanho invalido no pacote.");
     total+=e.Length;files++;
     Need(total<=1000000000,"Pacote excede tamanho permitido.");
     System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
     // CreateNew makes the open fail if the file already exists.
     using(var i=e.Open())using(var o=new System.IO.FileStream(path,System.IO.FileMode.CreateNew,System.IO.FileAccess.Write,System.IO.FileShare.None)){
      var buf=new byte[128*1024];long copied=0;int n;
      // Stops as soon as the data exceeds the declared length instead of after writing all of it.
      while((n=i.Read(buf,0,buf.Length))>0){copied+=n;Need(copied<=e.Length,"Entrada excede tamanho declarado.");o.Write(buf,0,n);}
      Need(copied==e.Length,"Entrada incompleta.");
      o.Flush(true);
     }
    }
    // Only file entries are counted here, not directory entries.
    Need(files==InstallerIdentity.Files,"Ficheiros do pacote em falta.");
   }
  }
  // Runs after the archive is closed, reading the written files back from disk.
  Need(HashFile(System.IO.Path.Combine(target,"GarroNia Torrent Setup.exe"))==InstallerIdentity.SetupSha256,"Instalador interno invalido.");
  Need(HashFile(System.IO.Path.Combine(target,"release-manifest.txt"))==InstallerIdentity.ManifestSha256,"Manifesto interno invalido.");
 }
 [STAThread]static int Main(string[] args){
  // Any other single argument, or more than one, makes Main return 2 without extracting.
  bool verify=args.Length==1&&args[0]=="--verify-release";
  bool silent=args.Length==1&&args[0]=="--install-silent";
  if(args.Length!=0&&!verify&&!silent)return 2;
  // A GUID in N format gives a fresh folder name each run.
  string target=System.IO.Path.Combine(System.IO.Path.GetTempPath(),"GarroNiaTorrentSetup-"+Guid.NewGuid().ToString("N"));
  try{
   System.IO.Directory.CreateDirectory(target);
   Need((System.IO.File.GetAttributes(target)&System.IO.FileAttributes.ReparsePoint)==0,"Pasta temporaria invalida.");
   Extract(target);
   // Only the recognised flag is passed on; with no arguments the setup gets an empty argument
   // string.
   var startInfo=new System.Diagnostics.ProcessStartInfo(System.IO.Path.Combine(target,"GarroNia Torrent Setup.exe"),verify?"--verify-release":(silent?"--install-silent":""));
   startInfo.UseShellExecute=false;
   startInfo.WorkingDirectory=target;
   using(var p=System.Diagnostics.Process.Start(startInfo)){
    Need(p!=null,"Nao foi possivel iniciar a instalacao.");p.WaitForExit();return p.ExitCode;
   }
  }catch(Exception e){
   // Verify mode reports to stderr instead of a dialog; both paths return 1.
   if(!verify)System.Windows.Forms.MessageBox.Show(e.Message,"GarroNia Torrent - Instalacao",System.Windows.Forms.MessageBoxButtons.OK,System.Windows.Forms.MessageBoxIcon.Hand);
   else Console.Error.WriteLine(e.Message);return 1;
  }finally{try{if(System.IO.Directory.Exists(target))System.IO.Directory.Delete(target,true);}catch{}}
 }
}
