/*
 * Manages an online per-device trial and subscription, keeping local state in files under the
 * user's local application data that are protected for the current Windows user. Connect creates a
 * random secret once the user agrees, then registers it with a hashed machine identifier to get a
 * device id. Every later Call sends that id and the secret as a bearer token. Acquire holds an
 * exclusive lock file, checks GetStatus and, for trial use, writes a journal entry before
 * reserving a quota, returning a Permit. Permit.Complete or Dispose writes the used count to the
 * journal, and Synchronise reports it with a "finish" call, deleting the journal only after that
 * call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;

namespace Torvino.BWICExchange
{
    internal static class OnlineLicence
    {
        /// <summary>
        /// Read once when the class is first used. The same address is both the request endpoint
        /// and the page opened in the browser.
        /// </summary>
        internal static readonly string Portal = Environment.GetEnvironmentVariable("BWIC_LICENSING_PORTAL") ?? "https://licensing.example/licensing/";
        private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ELVENEX","BWICExchange","OnlineLicensing");
        private static readonly string AccountFile=Path.Combine(Root,"device.dat");
        /// <summary>
        /// Save overwrites this file, so it holds at most one reservation at a time.
        /// </summary>
        private static readonly string JournalFile=Path.Combine(Root,"operation.dat");
        /// <summary>
        /// The same bytes are passed to Protect and Unprotect, so files protected with a different
        /// value cannot be read back.
        /// </summary>
        private static readonly byte[] Entropy=Encoding.UTF8.GetBytes("Velrivia.BWIC.OnlineLicensing.v1");
        /// <summary>
        /// One client is shared by all calls, and requests are sent synchronously on the calling
        /// thread.
        /// </summary>
        private static readonly HttpClient Client=new HttpClient{Timeout=TimeSpan.FromSeconds(45)};
        /// <summary>
        /// Cached by Connect. Call reads deviceId and secret from it, so Connect must run before
        /// any Call.
        /// </summary>
        private static Device device;

        /// <summary>
        /// The secret is generated locally, while deviceId comes from the server's "register"
        /// reply.
        /// </summary>
        internal sealed class Device{public string deviceId{get;set;}public string secret{get;set;}}
        /// <summary>
        /// A null actual marks a reservation whose used count has not been recorded yet.
        /// </summary>
        internal sealed class Journal{public string reservation{get;set;}public int? actual{get;set;}}
        /// <summary>
        /// Lower-case property names match the server's JSON, because the default JsonSerializer
        /// matching is case-sensitive.
        /// </summary>
        internal sealed class Status{public bool paid{get;set;}public long expiresUtc{get;set;}public int remaining{get;set;}}
        internal sealed class Permit:IDisposable
        {
            /// <summary>
            /// A null reservation marks a paid permit, for which Complete does nothing. The settled
            /// flag limits reporting to one attempt.
            /// </summary>
            internal int Quota=int.MaxValue; private string reservation; private bool settled;
            internal IDisposable Lock;
            internal Permit(string id=null,int quota=int.MaxValue){reservation=id;Quota=quota;}
            internal void Complete(int actual)
            {
                if(reservation==null||settled)return;
                // Set before saving, so Dispose does not try again after a failed save or finish.
                // Any journal written stays for the next GetStatus.
                settled=true;
                // The count is written to the journal before the network call, so it survives if
                // "finish" fails.
                try{Save(JournalFile,new Journal{reservation=reservation,actual=actual});Synchronise();}
                catch(Exception ex){TaskDialog.Show("ELVENEX — Synchronisation pending","The Revit operation has finished. Do not repeat it to synchronise.\n"+ex.Message);}
            }
            /// <summary>
            /// Disposing without Complete reports zero elements used. The lock is released in
            /// finally whatever Complete does.
            /// </summary>
            public void Dispose(){try{if(!settled)Complete(0);}finally{Lock?.Dispose();}}
        }

        private static T Read<T>(string path)
        {
            // The inverse of Save. It throws if the file is missing or was protected by another
            // Windows user.
            return JsonSerializer.Deserialize<T>(ProtectedData.Unprotect(File.ReadAllBytes(path),Entropy,DataProtectionScope.CurrentUser));
        }
        private static void Save<T>(string path,T value)
        {
            Directory.CreateDirectory(Root);
            var temp=path+".tmp";
            File.WriteAllBytes(temp,ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(value),Entropy,DataProtectionScope.CurrentUser));
            // Writing to a temporary file and then moving it over the target means the target is
            // replaced by a complete file, never a half-written one.
            File.Move(temp,path,true);
        }
        private static string Fingerprint()
        {
            // The 64-bit registry view is used so the machine GUID is found regardless of the
            // process's bitness.
            using(var key=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
            {
                string machine=key?.GetValue("MachineGuid") as string;
                if(string.IsNullOrWhiteSpace(machine))throw new InvalidOperationException("Unable to identify this Windows device.");
                // Only the SHA-256 of a fixed prefix plus the GUID leaves the machine, as 64
                // upper-case hex characters.
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("BWICExchange:all-editions:"+machine)));
            }
        }
        /// <summary>
        /// Posts the dictionary as JSON with the action in the query string. It adds deviceId to
        /// the caller's dictionary unless registering.
        /// </summary>
        private static JsonElement Call(string action,Dictionary<string,object> data,bool register=false)
        {
            if(!register)data["deviceId"]=device.deviceId;
            using(var request=new HttpRequestMessage(HttpMethod.Post,Portal+"?action="+action))
            {
                request.Content=new StringContent(JsonSerializer.Serialize(data),Encoding.UTF8,"application/json");
                if(!register)request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",device.secret);
                using(var response=Client.Send(request))
                {
                    // The body is read even for error statuses, because the server's error message
                    // is inside it.
                    string body=response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    JsonDocument json;
                    // A body that is not JSON, such as an HTML error page, becomes a generic
                    // message.
                    try{json=JsonDocument.Parse(body);}catch{throw new InvalidOperationException("Online licensing is unavailable. Contact hello@licensing.example.");}
                    using(json)
                    {
                        if(!response.IsSuccessStatusCode)
                        {
                            var errorRoot=json.RootElement;
                            throw new InvalidOperationException(errorRoot.TryGetProperty("error",out JsonElement error)?error.GetString():"Licence request failed.");
                        }
                        // Cloned so the element stays usable after the JsonDocument is disposed.
                        return json.RootElement.Clone();
                    }
                }
            }
        }
        private static void Connect()
        {
            if(device!=null&&!string.IsNullOrEmpty(device.deviceId))return;
            // A saved device without a deviceId, left by a failed registration, falls through to
            // register again with the same secret.
            if(File.Exists(AccountFile))device=Read<Device>(AccountFile);
            else
            {
                var disclosure=new TaskDialog("ELVENEX — Online licence and trial"){
                    MainInstruction="Connect this computer to online licensing?",
                    MainContent="The 30-element trial is shared by Revit 2026 and 2027. Only Single Opening is included. Other working commands require a paid subscription. Internet is required.\n\nWe send a hashed device identifier, an installation credential, element counts and billing references to licensing.example. No model, project, family or element contents are sent. This is licence administration, separate from optional usage statistics.\n\nReinstalling does not reset the trial. Keep your local licence data; contact hello@licensing.example if recovery is needed.",
                    CommonButtons=TaskDialogCommonButtons.Yes|TaskDialogCommonButtons.Cancel,DefaultButton=TaskDialogResult.Cancel}.Show();
                // Cancelling throws before anything is written, so the question is asked again
                // next time.
                if(disclosure!=TaskDialogResult.Yes)throw new OperationCanceledException("Connection cancelled.");
                // 32 random bytes become 64 hex characters. The secret is saved before
                // registering, so a retry reuses it.
                device=new Device{secret=Convert.ToHexString(RandomNumberGenerator.GetBytes(32))};
                Save(AccountFile,device);
            }
            if(string.IsNullOrEmpty(device.deviceId))
            {
                // Registration sends no bearer token. The server binds the secret to the
                // fingerprint and returns the id.
                var result=Call("register",new Dictionary<string,object>{["fingerprint"]=Fingerprint(),["secret"]=device.secret},true);
                device.deviceId=result.GetProperty("deviceId").GetString();
                Save(AccountFile,device);
            }
        }
        private static void Synchronise()
        {
            if(!File.Exists(JournalFile))return;
            var j=Read<Journal>(JournalFile);
            // A journal without a count means a permit that never completed. The call is refused
            // rather than releasing the reservation with a guessed count.
            if(!j.actual.HasValue)throw new InvalidOperationException("A previous exchange was interrupted. Its reserved allowance is held to prevent an incorrect reset. Contact hello@licensing.example for reconciliation. Your existing Revit elements have not been changed by this check.");
            Call("finish",new Dictionary<string,object>{["reservation"]=j.reservation,["actual"]=j.actual.Value});
            // Deleted only after "finish" succeeds; a failed call throws first and leaves the
            // journal for a retry.
            File.Delete(JournalFile);
        }
        internal static Status GetStatus()
        {
            Connect();
            var status=JsonSerializer.Deserialize<Status>(Call("status",new Dictionary<string,object>()).GetRawText());
            // A paid status is returned without reporting a pending journal.
            if(status.paid||!File.Exists(JournalFile))return status;
            Synchronise();
            // Fetched again so remaining reflects the count just reported.
            return JsonSerializer.Deserialize<Status>(Call("status",new Dictionary<string,object>()).GetRawText());
        }
        internal static Permit Acquire(bool allowTrial)
        {
            Directory.CreateDirectory(Root);
            // With FileShare.None, a second Acquire from any process fails with an IOException
            // while a Permit holds this stream.
            var gate=new FileStream(Path.Combine(Root,"operation.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
            try
            {
                Status status=GetStatus();
                if(status.paid)return new Permit{Lock=gate};
                if(!allowTrial)throw new InvalidOperationException("This command requires a paid licence. Trial access includes only Exchange BWIC from Link. Open My Licence → Connect / Buy.");
                // With remaining at 0 or below, no reservation is attempted.
                if(status.remaining<=0)throw new InvalidOperationException("Your 30-element trial is complete. Open My Licence to choose £49/month or £490/year.");
                string id=Guid.NewGuid().ToString("N");
                // The journal is written before the server reserves, so an interruption after
                // reserving still leaves a local record.
                Save(JournalFile,new Journal{reservation=id});
                var reserve=Call("reserve",new Dictionary<string,object>{["reservation"]=id});
                return new Permit(id,reserve.GetProperty("quota").GetInt32()){Lock=gate};
            }
            catch{gate.Dispose();throw;}
        }
        internal static void Show(System.Windows.Forms.IWin32Window owner)
        {
            using var form=new System.Windows.Forms.Form{Text="ELVENEX Pro — My Licence",Width=650,Height=430,StartPosition=System.Windows.Forms.FormStartPosition.CenterParent};
            var box=new System.Windows.Forms.TextBox{Multiline=true,ReadOnly=true,Dock=System.Windows.Forms.DockStyle.Fill,ScrollBars=System.Windows.Forms.ScrollBars.Vertical};
            var buttons=new System.Windows.Forms.FlowLayoutPanel{AutoSize=true,Dock=System.Windows.Forms.DockStyle.Bottom};
            var refresh=new System.Windows.Forms.Button{Text="Refresh",AutoSize=true};refresh.Click+=delegate{
                // expiresUtc is Unix seconds. For example, 0 would show as "1970-01-01 00:00:00Z"
                // in the "u" format.
                try{var s=GetStatus();box.Text=s.paid?"BWIC subscription active\r\nPaid access until (UTC): "+DateTimeOffset.FromUnixTimeSeconds(s.expiresUtc).ToString("u"):"Trial elements remaining: "+s.remaining+" / 30\r\nOnly Single Opening is included.\r\n\r\nMonthly: £49. Annual: £490 (save £98 / 16.67%).\r\nOne computer, shared by Revit 2026 and 2027.\r\nInternet is required.\r\n\r\nExisting signed offline licences remain separate and keep their original expiry.";}
                catch(Exception ex){box.Text=ex.Message;}};
            var connect=new System.Windows.Forms.Button{Text="Connect / Buy",AutoSize=true};connect.Click+=delegate{
                // Pairing needs a registered device, so Connect runs first. The code is shown
                // before the browser is started.
                try{Connect();var p=Call("pair",new Dictionary<string,object>());string code=p.GetProperty("code").GetString();box.Text="Connection code (valid for 30 minutes):\r\n"+code+"\r\n\r\nEnter this code at https://licensing.example/licensing/\r\nAfter payment, return here and choose Refresh.";
                    // A browser that cannot be opened must not replace the code shown; the text gives the address.
                    try{Process.Start(new System.Diagnostics.ProcessStartInfo(Portal){UseShellExecute=true});}catch{}}
                catch(Exception ex){box.Text=ex.Message;}};
            var offline=new System.Windows.Forms.Button{Text="Import offline licence",AutoSize=true};offline.Click+=delegate{SuiteActivation.Show(form);};
            var close=new System.Windows.Forms.Button{Text="Close",AutoSize=true,DialogResult=System.Windows.Forms.DialogResult.Cancel};
            buttons.Controls.AddRange(new System.Windows.Forms.Control[]{refresh,connect,offline,close});
            // Setting CancelButton lets Escape close the dialog.
            form.Controls.Add(box);form.Controls.Add(buttons);form.CancelButton=close;
            box.Text="Choose Refresh to check your subscription or start the 30-element trial. Choose Connect / Buy to associate this computer with a website purchase.\r\n\r\nUse Import offline licence for a previously issued signed .bwic file. No payment details are collected in Revit.";
            form.ShowDialog(owner);
        }
    }
}
