/*
 * Manages a per-user Windows Task Scheduler logon task that starts the installed executable with
 * "--startup --tray". Every operation except validation first checks that the running assembly is
 * the Program Files copy and that no path on the way to it is a reparse point. It then opens a COM
 * scheduler connection, works in the root task folder and releases the connection in finally.
 * DefinitionXML builds the task XML and OwnTask recognises it, so only matching tasks are replaced
 * or deleted.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace BelsaNo {
    internal static class WindowsAutostart {
      internal const string Source="BelsaNo Desktop";
      internal const string Prefix="BelsaNo-AutoStart-";
      /// <summary>
      /// The running assembly's full path is compared case-insensitively with this path, so a copy
      /// run from anywhere else fails RequireInstalled.
      /// </summary>
      internal static string InstalledPath {get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"BelsaNo","BelsaNo.exe");}}
      /// <summary>
      /// The current identity's SID string is used in the task name, in the XML principal and as
      /// the RegisterTask user.
      /// </summary>
      internal static string UserSID {get{using(System.Security.Principal.WindowsIdentity identity=System.Security.Principal.WindowsIdentity.GetCurrent())return identity.User.Value;}}
      /// <summary>
      /// One task per user, for example "BelsaNo-AutoStart-S-1-5-21-…", so several users on one
      /// machine do not collide.
      /// </summary>
      internal static string TaskName {get{return Prefix+UserSID;}}
      internal static bool IsInstalledExecutable() {
        return string.Equals(Path.GetFullPath(System.Reflection.Assembly.GetExecutingAssembly().Location),InstalledPath,StringComparison.OrdinalIgnoreCase);
      }
      private static void RequireInstalled() {
        if(!IsInstalledExecutable())throw new InvalidOperationException("Автозапуск доступен после установки NOx > в Program Files.");
        // Program Files, the application folder and the executable are each checked, and a reparse
        // point stops the call before the scheduler is contacted. File.GetAttributes throws if a
        // path is missing.
        foreach(string path in new[]{Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Path.GetDirectoryName(InstalledPath),InstalledPath})
          if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0) throw new InvalidOperationException("Небезопасный путь приложения для автозапуска.");
      }
      /// <summary>
      /// The SID goes into Author and both UserId elements, the executable into Command, and its
      /// folder into WorkingDirectory. For "C:\Program Files\BelsaNo\BelsaNo.exe", that folder is
      /// "C:\Program Files\BelsaNo".
      /// </summary>
      internal static string DefinitionXML(string sid,string executable) {
        XmlDocument doc=new XmlDocument();
        // Source must stay equal to the Source constant and Arguments to "--startup --tray",
        // because OwnTask compares both to recognise the registered task.
        doc.LoadXml(@"<Task version='1.2' xmlns='http://schemas.microsoft.com/windows/2004/02/mit/task'><RegistrationInfo><Author/><Description>Start NOx in the notification area</Description><Source>BelsaNo Desktop</Source></RegistrationInfo><Triggers><LogonTrigger><Enabled>true</Enabled><UserId/><Delay>PT5S</Delay></LogonTrigger></Triggers><Principals><Principal id='CurrentUser'><UserId/><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals><Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><AllowHardTerminate>true</AllowHardTerminate><StartWhenAvailable>true</StartWhenAvailable><RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable><AllowStartOnDemand>true</AllowStartOnDemand><Enabled>true</Enabled><Hidden>false</Hidden><ExecutionTimeLimit>PT0S</ExecutionTimeLimit></Settings><Actions Context='CurrentUser'><Exec><Command/><Arguments>--startup --tray</Arguments><WorkingDirectory/></Exec></Actions></Task>");
        // XPath needs a bound prefix because every template element sits in the default task
        // namespace.
        XmlNamespaceManager ns=new XmlNamespaceManager(doc.NameTable);ns.AddNamespace("t",doc.DocumentElement.NamespaceURI);
        foreach(string path in new[]{"/t:Task/t:RegistrationInfo/t:Author","/t:Task/t:Triggers/t:LogonTrigger/t:UserId","/t:Task/t:Principals/t:Principal/t:UserId"})doc.SelectSingleNode(path,ns).InnerText=sid;doc.SelectSingleNode("/t:Task/t:Actions/t:Exec/t:Command",ns).InnerText=executable;
        doc.SelectSingleNode("/t:Task/t:Actions/t:Exec/t:WorkingDirectory",ns).InnerText=Path.GetDirectoryName(executable);return doc.OuterXml;
      }
      private static object Connect() {
        // Connect with no arguments attaches to the local scheduler as the current user.
        dynamic s=Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service"));s.Connect();return s;
      }
      private static void Register(dynamic root,string xml,int flags) {
        // The task is registered as TaskName for the current SID with no password and logon type
        // 3, the interactive token matching the XML's LogonType.
        root.RegisterTask(TaskName,xml,flags,UserSID,null,3,null);
      }
      internal static void ValidateForCurrentUser() {
        dynamic service=Connect();
        try {
          dynamic root=service.GetFolder("\\");
          // Flag 1 only validates the definition without saving it, so scheduler errors surface
          // here. This method skips RequireInstalled.
          Register(root,DefinitionXML(UserSID,InstalledPath),1);
        } finally { Marshal.FinalReleaseComObject(service); }
      }
      private static dynamic Find(dynamic root,string name) {
        // A missing task comes back as either FileNotFoundException or this COM error code, and
        // both become null. Other COM errors propagate.
        try { return root.GetTask(name);}catch(FileNotFoundException){return null;}catch(COMException ex){if(ex.ErrorCode==unchecked((int)0x80070002))return null;throw;}
      }
      internal static bool OwnTask(string name,string xml) {
        if(!name.StartsWith(Prefix,StringComparison.Ordinal))return false;
        try {
          // With XmlResolver set to null, parsing the stored XML cannot fetch external resources.
          XmlDocument doc=new XmlDocument();doc.XmlResolver=null;doc.LoadXml(xml);XmlNamespaceManager ns=new XmlNamespaceManager(doc.NameTable);ns.AddNamespace("t","http://schemas.microsoft.com/windows/2004/02/mit/task");
          // Absent nodes read as "", so missing elements fail the comparisons below instead of
          // throwing.
          Func<string,string> text=path=>{XmlNode node=doc.SelectSingleNode("/t:Task/"+path,ns);return node==null?"":node.InnerText;};
          // Exactly one action is required, so a task with extra actions is rejected even if its
          // Exec matches.
          if(text("t:RegistrationInfo/t:Source")!=Source || doc.SelectNodes("/t:Task/t:Actions/*",ns).Count!=1)return false;
          string sid=text("t:Principals/t:Principal/t:UserId");if(sid=="")return false;
          // A principal stored as an account name is translated to a SID. A name that cannot be
          // translated throws, and the catch returns false.
          if(!sid.StartsWith("S-",StringComparison.OrdinalIgnoreCase)) sid=((System.Security.Principal.SecurityIdentifier)new System.Security.Principal.NTAccount(sid).Translate(typeof(System.Security.Principal.SecurityIdentifier))).Value;
          // Example: "BelsaNo-AutoStart-S-1-5-21-7" passes only if its principal resolves to
          // "S-1-5-21-7" and its command equals InstalledPath, ignoring case.
          return name==Prefix+sid&&string.Equals(text("t:Actions/t:Exec/t:Command"),InstalledPath,StringComparison.OrdinalIgnoreCase)
            &&text("t:Actions/t:Exec/t:Arguments")=="--startup --tray";
        } catch { return false; }
      }
      internal static bool IsEnabled() {
        RequireInstalled();dynamic service=Connect();
        try {
          dynamic root=service.GetFolder("\\");dynamic task=Find(root,TaskName);
          // A task with our name but foreign content reports false.
          return task!=null && OwnTask((string)task.Name,(string)task.Xml) && (bool)task.Enabled;
        } finally { Marshal.FinalReleaseComObject(service); }
      }
      internal static void SetEnabled(bool enabled) {
        RequireInstalled();dynamic service=Connect();
        try {
          // A same-named task that OwnTask rejects is never overwritten or deleted.
          dynamic root=service.GetFolder("\\");var existing=Find(root,TaskName);if(existing!=null&&!OwnTask((string)existing.Name,(string)existing.Xml))throw new InvalidOperationException("Имя задания автозапуска занято другим заданием. Оно не изменено.");
          // Flags 6 create or update, so enabling twice replaces the definition. Disabling deletes
          // only an existing task.
          if(enabled)Register(root,DefinitionXML(UserSID,InstalledPath),6);
          else if(existing!=null)root.DeleteTask(TaskName,0);
        } finally { Marshal.FinalReleaseComObject(service); }
      }
      internal static void RemoveInstalledTasks() {
        RequireInstalled();dynamic service=Connect();
        try {
          dynamic root=service.GetFolder("\\");
          // Every user's matching task is deleted, not only the current user's. Deletion runs over
          // the collected list after enumeration has finished.
          foreach(string name in OwnedTaskNames(root))root.DeleteTask(name,0);
        } finally { Marshal.FinalReleaseComObject(service); }
      }
      internal static System.Collections.Generic.List<string> OwnedTaskNames(dynamic root) {
        System.Collections.Generic.List<string> names=new System.Collections.Generic.List<string>();
        // GetTasks(1) includes hidden tasks. Only the root folder is scanned.
        foreach(dynamic task in (System.Collections.IEnumerable)root.GetTasks(1)) { string name=(string)task.Name; if(OwnTask(name,(string)task.Xml)) names.Add(name); }
        return names;
      }
    }
}
