/*
 * Renders the client window from loosely typed state dictionaries, covering speed-test progress
 * and history, a terminal-style side navigation that mirrors the tab control, and the connection
 * overview. It also builds the users and updates pages and talks to the engine process through
 * JSON lines. Job writes a numbered command under pipeLock and stores a callback, and
 * HandleJobReply later matches each reply by that number and runs the callback. Identity replies
 * decide whether the users page is shown and whether ReloadUsers runs. Closing saves exclusions
 * first, may hide to the tray, and otherwise asks the engine to quit and waits for it.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
namespace BelsaNo {
    internal sealed partial class ClientWindow : Form {
        /// <summary>
        /// Updates the speed-test controls from the "speed" part of a state snapshot and returns
        /// whether a local test is active, meaning the engine reports it running or speedID is
        /// nonzero. The direct test is enabled only while disconnected, and the tunnel test only
        /// while connected in "tun" mode and not stopping. Both stay disabled while checkID is
        /// nonzero.
        /// </summary>
        private bool RenderSpeed(Dictionary<string, object> state, bool connected) {
            Dictionary<string, object> speed = state.ContainsKey("speed") ? state["speed"] as Dictionary<string, object> : null;
            bool running = speed != null && speed.ContainsKey("running") && Convert.ToBoolean(speed["running"]);
            bool local = running || speedID != 0;
            speedDirect.Enabled = !preview && !connected && !local && checkID == 0;
            speedTunnel.Enabled = !preview && connected && S(state, "mode") == "tun" && S(state, "state") != "stopping" &&
                !local && checkID == 0;
            speedStop.Enabled = local;
            // Progress is read only while running, so the chart gets an empty phase and zero
            // values once a test ends.
            Dictionary<string, object> progress = running && speed.ContainsKey("progress") ?
                speed["progress"] as Dictionary<string, object> : null;
            speedChart.Sample(running,
                progress == null ? "" : S(progress, "phase"),
                progress == null ? 0 : N(progress, "seconds"),
                progress == null ? 0 : N(progress, "mbps"));
            // Without a speed section, only the buttons and the chart are updated, and the status
            // and result list keep their previous contents.
            if (speed == null) {
                return local;
            }
            object values = speed.ContainsKey("results") ? speed["results"] : null;
            // Results count as present only when "results" is a non-empty collection, which
            // chooses between the two idle hints below.
            bool hasResults = values is ICollection && ((ICollection)values).Count > 0;
            string probableError = S(speed, "error");
            if (running && progress != null) {
                // A new running test clears any stored error, so a past failure does not replace
                // live progress once the test ends.
                lastSpeedError = "";
                string phase = S(progress, "phase");
                string title = phase == "download" ? "Загрузка с VPS" :
                    phase == "upload" ? "Отправка на VPS" : "Проверка сервера";
                speedStatus.Text = title + " · " + (S(speed, "mode") == "tun" ? "через TUN" : "напрямую") +
                    "\r\n" + N(progress, "mbps").ToString("0.0") + " Мбит/с · " +
                    Bytes(N(progress, "bytes")) + " · " + N(progress, "seconds").ToString("0.0") + " с";
            } else if (!local && (probableError != "" || lastSpeedError != "")) {
                // A stored lastSpeedError wins over the error reported in the current snapshot.
                speedStatus.Text = lastSpeedError != "" ? lastSpeedError : probableError;
            } else if (!local) {
                speedStatus.Text = hasResults ?
                    "Результаты сохранены на этом компьютере. Фоновые загрузки влияют на замер." :
                    "Выберите режим замера. Переключение TUN выполняется вручную.";
            }
            // The serialized results act as a change marker, so the summary and list are rebuilt
            // only when the results differ from the last rendering.
            string snapshot = json.Serialize(values);
            if (snapshot == lastSpeedResults) {
                return local;
            }
            lastSpeedResults = snapshot;
            // Each later entry of a mode overwrites an earlier one, so direct and tunnel end up as
            // the last "direct" and last "tun" results in the list.
            Dictionary<string, object> direct = null;
            Dictionary<string, object> tunnel = null;
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            IEnumerable source = values as IEnumerable;
            if (source != null) {
                foreach (object raw in source) {
                    Dictionary<string, object> result = raw as Dictionary<string, object>;
                    if (result == null) {
                        continue;
                    }
                    rows.Add(result);
                    if (S(result, "mode") == "direct") {
                        direct = result;
                    } else if (S(result, "mode") == "tun") {
                        tunnel = result;
                    }
                }
            }
            speedSummary.Text = "Напрямую: " + SpeedPair(direct) + "\r\nЧерез TUN: " + SpeedPair(tunnel);
            // The percentage is added only when both results used the same endpoint and the direct
            // download is above zero. For example, direct 100 and TUN 80 Mbit/s give "80% от
            // прямого замера".
            if (direct != null && tunnel != null && S(direct, "endpoint") == S(tunnel, "endpoint")) {
                double directDown = N((Dictionary<string, object>)direct["download"], "mbps");
                if (directDown > 0) {
                    speedSummary.Text += "\r\nЗагрузка через TUN: " +
                        (N((Dictionary<string, object>)tunnel["download"], "mbps") / directDown * 100).ToString("0") +
                        "% от прямого замера";
                }
            }
            speedResults.BeginUpdate();
            speedResults.Items.Clear();
            // Reversing puts the last result in the list at the top of the view.
            rows.Reverse();
            foreach (Dictionary<string, object> result in rows) {
                ListViewItem item = new ListViewItem(LocalTime(S(result, "time")));
                string udpDatagram = S(result, "udpDatagramBytes");
                // Rows with a UDP datagram size show that size in place of the mode name.
                item.SubItems.Add(udpDatagram.Length > 0 ? "UDP " + udpDatagram + " Б" :
                    (S(result, "mode") == "tun" ? "TUN" : "Напрямую"));
                item.SubItems.Add(N((Dictionary<string, object>)result["download"], "mbps").ToString("0.0"));
                item.SubItems.Add(N((Dictionary<string, object>)result["upload"], "mbps").ToString("0.0"));
                item.SubItems.Add(N(result, "latencyMS").ToString("0"));
                item.SubItems.Add(S(result, "endpoint"));
                speedResults.Items.Add(item);
            }
            speedResults.EndUpdate();
            return local;
        }
        /// <summary>
        /// Formats a result as download and upload Mbit/s with one decimal, or a dash when there is
        /// no result for that mode.
        /// </summary>
        private static string SpeedPair(Dictionary<string, object> result) {
            return result == null ? "—" : "↓ " + N((Dictionary<string, object>)result["download"], "mbps").ToString("0.0") +
                " · ↑ " + N((Dictionary<string, object>)result["upload"], "mbps").ToString("0.0") + " Мбит/с";
        }
        /// <summary>
        /// Saves the current snapshotJSON text as UTF-8 without a byte-order mark. Any write
        /// failure is reported through ShowError, and the dialog is not shown again.
        /// </summary>
        private void Export() {
            using (SaveFileDialog save = new SaveFileDialog{FileName="belsano-diagnostics.json",Filter="Отчёт JSON|*.json"})
            if (save.ShowDialog(this) == DialogResult.OK) {
                try { File.WriteAllText(save.FileName,snapshotJSON,new UTF8Encoding(false)); }
                catch { ShowError("Не удалось сохранить отчёт."); }
            }
        }
        /// <summary>
        /// Both exclusion saves run before either result is checked, and a failure of either
        /// cancels the close and shows the window. A user close outside preview, with no exit
        /// requested, only hides to the tray. A real close then shuts the engine down.
        /// </summary>
        private void OnClosing(object sender,FormClosingEventArgs e){
            bool applicationExclusionsSaved = SaveApplicationExclusions();
            bool networkExclusionsSaved = SaveNetworkExclusions();
            if (!applicationExclusionsSaved || !networkExclusionsSaved) {
                e.Cancel = true;
                ShowMainWindow();
                return;
            }
            if (!preview && !exitRequested && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel=true;
                HideToTray();
                return;
            }
            CancelReconnect();
            // Setting closing makes ShowError ignore messages from this point on.
            closing=true;
            if(releaseTimer!=null)releaseTimer.Stop();
            if(engine==null)return;
            // The quit command is written under pipeLock so it cannot interleave with a Job write.
            // Nulling engineInput afterwards makes later Job calls throw instead of writing to a
            // closed stream.
            try{lock(pipeLock){if(engineInput!=null&&!engine.HasExited){engineInput.WriteLine("{\"command\":\"quit\"}");engineInput.Flush();engineInput.Close();engineInput = null;}}}catch{}
            // If the engine has not exited within 15 seconds, the close is cancelled. closing is
            // reset before ShowError so that the message is actually displayed.
            if(!engine.HasExited&&!engine.WaitForExit(15000)){e.Cancel=true;closing=false;ShowError("Ядро ещё восстанавливает сеть. Дождитесь завершения и закройте окно повторно.");return;}
            engine.Dispose();
        }
        /// <summary>
        /// Keeps the message in inlineError and shows it in the footer and detail controls when
        /// they exist, doing nothing once closing is set.
        /// </summary>
        private void ShowError(string message){if(!closing){inlineError=message;if(footer!=null){footer.Text=message;footer.ForeColor=TerminalTheme.Error;}if(detail!=null)detail.Text=message;}}
        /// <summary>
        /// Returns the value as an invariant-culture string, or "" when the key is missing or null.
        /// </summary>
        private static string S(Dictionary<string,object> d,string key){return d.ContainsKey(key)&&d[key]!=null?Convert.ToString(d[key],CultureInfo.InvariantCulture):"";}
        /// <summary>
        /// Splits on CR and LF, trims each line and drops blank ones, so "a\r\n  \r\n b" gives
        /// ["a", "b"].
        /// </summary>
        private static string[] Lines(string text){List<string> values=new List<string>();foreach(string value in text.Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries))if(value.Trim()!="")values.Add(value.Trim());return values.ToArray();}
        /// <summary>
        /// Joins the items of an enumerable value with newlines, or returns "" when the key is
        /// missing or its value is not enumerable.
        /// </summary>
        private static string SavedLines(Dictionary<string,object> value,string key){List<string> values=new List<string>();if(value.ContainsKey(key)&&value[key] is IEnumerable){foreach(object item in (IEnumerable)value[key])values.Add(Convert.ToString(item));}return string.Join(Environment.NewLine,values.ToArray());}
        /// <summary>
        /// Converts with the invariant culture and returns 0 for a missing or null key.
        /// </summary>
        private static double N(Dictionary<string,object> d,string key){return d.ContainsKey(key)&&d[key]!=null?Convert.ToDouble(d[key],CultureInfo.InvariantCulture):0;}
        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the last unit is reached. For example,
        /// 1536 gives 1.5 КиБ, while plain bytes are shown without decimals.
        /// </summary>
        private static string Bytes(double n){string[] unit=new[]{"Б","КиБ","МиБ","ГиБ","ТиБ"};int i=0;for(;n>=1024&&i<unit.Length-1;n/=1024,i++);return n.ToString(i==0?"0":"0.0",CultureInfo.CurrentCulture)+" "+unit[i];}
        /// <summary>
        /// Parses the timestamp keeping its kind and converts it to local time. Unparsable values,
        /// and years 2000 or earlier such as a default timestamp, show a dash.
        /// </summary>
        private static string LocalTime(string s){DateTime t;return DateTime.TryParse(s,CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out t)&&t.Year>2000?t.ToLocalTime().ToString("dd.MM HH:mm:ss"):"—";}
        /// <summary>
        /// Builds the left navigation column in column 0 of root, spanning two rows, with a
        /// one-pixel line painted on its right edge. Tab additions, removals and selection changes
        /// keep the buttons in step with the tabs.
        /// </summary>
        private void BuildTerminalShell(TableLayoutPanel root){
            terminalNav=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(10,18,10,10),AutoScroll=true};
            terminalBrand=new Label{Text="NOx >",AutoSize=false,Height=57,ForeColor=accent,Font=new Font("Consolas",19),Padding=new Padding(8,0,0,0),Margin=new Padding(0,3,0,3)};
            terminalNav.Controls.Add(terminalBrand);
            Panel side=new Panel{Dock=DockStyle.Fill,Padding=new Padding(0,0,1,0)};
            side.Controls.Add(terminalNav);side.Paint+=delegate(object sender,PaintEventArgs e){using(Pen pen=new Pen(TerminalTheme.Line))e.Graphics.DrawLine(pen,side.Width-1,0,side.Width-1,side.Height);};
            root.Controls.Add(side,0,0);root.SetRowSpan(side,2);
            tabs.ControlAdded+=delegate{RebuildTerminalNavigation();};
            // The removed page is passed along so that the rebuild skips it explicitly.
            tabs.ControlRemoved+=delegate(object sender,ControlEventArgs e){RebuildTerminalNavigation(e.Control as TabPage);};
            tabs.SelectedIndexChanged+=delegate{HighlightTerminalNavigation();};
            terminalNav.SizeChanged+=delegate{ResizeTerminalNavigation();};
            RebuildTerminalNavigation();
        }
        private void RebuildTerminalNavigation(){RebuildTerminalNavigation(null);}
        /// <summary>
        /// Disposes the previous buttons and creates one per tab, each selecting its tab when
        /// clicked. The users page is placed at position min(3, count): with five other pages it
        /// becomes the fourth button, and with two it goes last.
        /// </summary>
        private void RebuildTerminalNavigation(TabPage removed){
            if(terminalNav==null)return;
            foreach(Button old in terminalPages.Values){terminalNav.Controls.Remove(old);old.Dispose();}
            terminalPages.Clear();
            List<TabPage> pages=new List<TabPage>();
            // Any page titled "Пользователи" is skipped here, and usersPage is placed separately
            // only while it is present in the tab control.
            foreach(TabPage page in tabs.TabPages) if(page!=removed && page.Text!="Пользователи")pages.Add(page);
            if(usersPage!=null && usersPage!=removed && tabs.TabPages.Contains(usersPage))pages.Insert(Math.Min(3,pages.Count),usersPage);
            for(int i=0;i<pages.Count;i++){TabPage page=pages[i];Button item=ActionButton(page.Text,false);
                ((TerminalButton)item).NavigationIcon=NavigationIcons.ForSection(page.Text);
                item.AccessibleName=page.Text;item.Width=166;item.Height=43;item.Margin=new Padding(0,2,0,2);item.TextAlign=ContentAlignment.MiddleLeft;
                item.Padding=new Padding(8,0,0,0);item.FlatAppearance.BorderSize=0;item.Click+=delegate{tabs.SelectedTab=page;};
                terminalPages.Add(page,item);terminalNav.Controls.Add(item);}
            ResizeTerminalNavigation();HighlightTerminalNavigation();
        }
        /// <summary>
        /// Button width is the client width minus padding, a visible vertical scrollbar and 4
        /// pixels, and is never below 1. For example, a width of 200 with padding of 10 on each
        /// side gives 176.
        /// </summary>
        private void ResizeTerminalNavigation(){if(terminalNav==null)return;int width=Math.Max(1,terminalNav.ClientSize.Width-terminalNav.Padding.Horizontal-(terminalNav.VerticalScroll.Visible?SystemInformation.VerticalScrollBarWidth:0)-4);terminalBrand.Width=width;foreach(Button item in terminalPages.Values)item.Width=width;}
        private void HighlightTerminalNavigation(){
            // Refreshes every button's caption from its tab and insets the selected one. Only the
            // "Исключения" button can be flagged, and only when networkSaveHint exists and
            // ExceptionsNeedAttention is true.
            foreach(KeyValuePair<TabPage,Button> pair in terminalPages){bool selected=pair.Key==tabs.SelectedTab;pair.Value.Text=pair.Key.Text;TerminalButton button=(TerminalButton)pair.Value;button.Inset=selected;button.NeedsAttention=pair.Key.Text=="Исключения" &&
                networkSaveHint!=null && ExceptionsNeedAttention;
                button.AccessibleDescription=button.NeedsAttention?"Требуется внимание: проверьте исключения":"";
                pair.Value.ForeColor=selected?accent:ink;button.Invalidate();}
        }
        /// <summary>
        /// Maps the engine state string to the title, log line and badge, with unknown states shown
        /// as idle.
        /// </summary>
        private void RenderTerminalOverview(Dictionary<string,object> s){
            string state=S(s,"state");bool connected=state=="connected";
            terminalConnectionTitle.Text=connected?"Подключено":state=="connecting"?"Подключение…":state=="stopping"?"Отключение…":state=="degraded"?"Связь нестабильна":state=="error"?"Нет соединения":"Готов к подключению";
            terminalConnectionTitle.ForeColor=connected?accent:state=="error"?TerminalTheme.Error:ink;
            // Hours are computed separately from the TimeSpan minutes and seconds, so sessions
            // over a day keep counting. For example, 90061 seconds shows "Сеанс 25:01:01".
            terminalSession.Text="Сеанс "+((long)N(s,"uptimeSeconds")/3600).ToString("00")+TimeSpan.FromSeconds(N(s,"uptimeSeconds")).ToString("\\:mm\\:ss");
            // Only the host of an absolute endpoint URI is shown, and any other text counts as not
            // configured.
            Uri uri;terminalEndpoint.Text=Uri.TryCreate(endpoint.Text,UriKind.Absolute,out uri)?uri.Host:"Сервер не настроен";
            terminalLog.Text="> "+(connected?"туннель установлен [OK]":state=="connecting"?"устанавливаем соединение…":state=="error"||state=="degraded"?"проверка связи с сервером":"ожидание подключения")+"  _";
            badge.ForeColor=connected?accent:(state=="error"||state=="degraded")?TerminalTheme.Error:muted;
            badge.Text=connected?"● Туннель активен":state=="degraded"?"! Связь нестабильна":state=="connecting"?"… Установка связи":state=="stopping"?"… Отключение":state=="error"?"! Ошибка подключения":"○ VPN выключен";
        }
        /// <summary>
        /// Returns the value when it is a string-keyed dictionary and a new empty one otherwise, so
        /// callers can read keys without null checks.
        /// </summary>
        private Dictionary<string,object> Dict(object value){return value as Dictionary<string,object>??new Dictionary<string,object>();}
        /// <summary>
        /// Builds the users page without adding it to the tabs, since RefreshIdentity adds it for
        /// admins. It then builds and adds the updates page and starts an hourly update check
        /// unless in preview. User actions go through AdminJob, with admins refused before any
        /// request is sent.
        /// </summary>
        private void BuildAccountAndUpdateUI(){
            usersPage=Page("Пользователи");FlowLayoutPanel usersPanel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};
            identityStatus=new Label{Text="Права ещё не проверены",Width=710,Height=40};usersPanel.Controls.Add(identityStatus);
            userList=new ListView{Width=710,Height=330,View=View.Details,FullRowSelect=true,MultiSelect=false,HideSelection=false};
            userList.Columns.Add("Пользователь",230);userList.Columns.Add("Роль",90);userList.Columns.Add("Состояние",160);userList.Columns.Add("Профиль",190);
            userList.SelectedIndexChanged+=delegate{RenderUserKeys();};usersPanel.Controls.Add(userList);
            FlowLayoutPanel createRow=new FlowLayoutPanel{Width=710,Height=60};createUser=ActionButton("Добавить пользователя",true);createUser.Width=230;showUserProfile=ActionButton("Показать QR-код",true);showUserProfile.Width=220;Button refreshUsers=ActionButton("Обновить список",false);createRow.Controls.AddRange(new Control[]{createUser,showUserProfile,refreshUsers});usersPanel.Controls.Add(createRow);
            FlowLayoutPanel actions=new FlowLayoutPanel{Width=710,Height=60};setUserState=ActionButton("Отключить",false);deleteUser=ActionButton("Удалить пользователя",false);actions.Controls.AddRange(new Control[]{setUserState,deleteUser});usersPanel.Controls.Add(actions);
            userProfileInfo=new Label{Width=710,Height=65,ForeColor=muted};usersPanel.Controls.Add(userProfileInfo);restoreUserProfile=ActionButton("Импортировать старый профиль…",false);restoreUserProfile.Width=330;usersPanel.Controls.Add(restoreUserProfile);usersPanel.Controls.Add(Caption("Один пользователь — один ключ. QR-код можно открыть повторно.\nОтключение пользователя закрывает его открытые потоки."));usersPage.Controls.Add(usersPanel);
            // Endpoint and bootstrap are captured before the prompt, so the issued key carries the
            // values from click time. The new id goes into preferredUserID so that the next list
            // reload selects this user.
            refreshUsers.Click+=delegate{ReloadUsers();};createUser.Click+=delegate{string issuedEndpoint=endpoint.Text.Trim();string issuedBootstrap=bootstrap.Text.Trim();string user=Prompt("Новый пользователь","Имя пользователя");if(user==null)return;AdminJob("user-create",new Dictionary<string,object>{{"name",user}},delegate(Dictionary<string,object> d){
                preferredUserID=S(d,"id");Dictionary<string,object> record=Dict(d["user"]);ShowIssuedKey(S(d,"token"),S(record,"name"),S(record,"role"),issuedEndpoint,issuedBootstrap);});};
            showUserProfile.Click+=delegate{Dictionary<string,object> selected=SelectedUser();if(selected!=null)ShowUserProfile(S(selected,"id"));};restoreUserProfile.Click+=delegate{RestoreUserProfile();};
            deleteUser.Click+=delegate{Dictionary<string,object> selected=SelectedUser();if(selected==null)return;if(S(selected,"role")=="admin"){ShowError("Администратора удалить нельзя.");return;}AdminJob("user-delete",new Dictionary<string,object>{{"userID",S(selected,"id")}},null);};
            // The request sends the inverse of the current "disabled" flag, so the button toggles
            // the state.
            setUserState.Click+=delegate{Dictionary<string,object> selected=SelectedUser();if(selected==null)return;if(S(selected,"role")=="admin"){ShowError("Администратора отключить нельзя.");return;}AdminJob("user-state",new Dictionary<string,object>{{"userID",S(selected,"id")},{"disabled",!Flag(selected,"disabled")}},null);};
            RenderUserKeys();
            TabPage updatesPage=Page("Обновления");FlowLayoutPanel updatesPanel=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true};
            updateStatus=new Label{Text="Версия и обновления ещё не проверены",Width=710,Height=60};updatesPanel.Controls.Add(updateStatus);
            releaseNotes=new TextBox{Multiline=true,ReadOnly=true,Width=710,Height=180,ScrollBars=ScrollBars.Vertical};updatesPanel.Controls.Add(releaseNotes);
            FlowLayoutPanel updateRow=new FlowLayoutPanel{Width=710,Height=65};updateCheck=ActionButton("Проверить",false);downloadUpdate=ActionButton("Скачать и установить",true);installUpdate=ActionButton("Установить…",false);downloadUpdate.Enabled=installUpdate.Enabled=false;downloadUpdate.Width=240;
            updateRow.Controls.AddRange(new Control[]{updateCheck,downloadUpdate});updatesPanel.Controls.Add(updateRow);updatesPanel.Controls.Add(Caption("Обновление проверяется по встроенному ключу подписи и SHA-256.\nПосле скачивания клиент автоматически установит обновление и перезапустится.\nАктивное подключение восстановится после установки."));updatesPage.Controls.Add(updatesPanel);
            tabs.TabPages.Add(updatesPage);updateCheck.Click+=delegate{CheckUpdates(true);};
            downloadUpdate.Click+=delegate{DownloadUpdate();};
            installUpdate.Click+=delegate{InstallUpdate();};updatesPanel.Controls.Add(Caption("Автоматическая проверка: при запуске и каждый час, в том числе в трее."));
            // The interval of 3600000 ms is one hour. The timer is stopped in OnClosing.
            releaseTimer=new System.Windows.Forms.Timer{Interval=3600000};releaseTimer.Tick+=delegate{CheckUpdates(false);};if(!preview)releaseTimer.Start();
        }
        /// <summary>
        /// Returns false for ids with no waiting callback. The callback is removed before it runs,
        /// so it is called at most once. A missing "data" becomes an empty dictionary, and an empty
        /// error string means success.
        /// </summary>
        private bool HandleJobReply(Dictionary<string,object> reply){
            int id=(int)N(reply,"id");Action<Dictionary<string,object>,string> callback;
            if(!jobCallbacks.TryGetValue(id,out callback))return false;
            jobCallbacks.Remove(id);callback(reply.ContainsKey("data")?Dict(reply["data"]):new Dictionary<string,object>(),S(reply,"error"));return true;
        }
        /// <summary>
        /// In preview nothing is sent and the callback is never called. Update commands go to
        /// DistributionEndpoint of the address. Authenticated requests send the full Config(), and
        /// others send only the endpoint and bootstrap IP.
        /// </summary>
        private void Job(string command,Dictionary<string,object> data,bool auth,Action<Dictionary<string,object>,string> callback){
            if(preview)return;string address=endpoint.Text.Trim();if(address=="")address=DefaultEndpoint;
            if(command=="update-check"||command=="update-download")address=DistributionEndpoint(address);
            Dictionary<string,object> serverRequest=auth?Config():new Dictionary<string,object>{{"endpoint",address},{"bootstrapIP",bootstrap.Text.Trim()}};
            // The callback is registered before the write, so a fast reply finds it. If the write
            // fails, the registration is removed and the exception reaches the caller.
            lock(pipeLock){if(engineInput==null||engine.HasExited)throw new Exception("Нет связи с ядром клиента");int id=++nextID;jobCallbacks[id]=callback;
                try{engineInput.WriteLine(json.Serialize(new{id=id,command=command,config=serverRequest,data=data}));engineInput.Flush();}catch{jobCallbacks.Remove(id);throw;}}
        }
        /// <summary>
        /// Drops admin rights and lab access, removes the users page from the tabs and clears the
        /// list.
        /// </summary>
        private void InvalidateIdentity(){accountAdmin=false;ResetLabAccess();if(usersPage!=null && tabs.TabPages.Contains(usersPage))tabs.TabPages.Remove(usersPage);if(userList!=null)userList.Items.Clear();RenderUserKeys();}
        /// <summary>
        /// Does nothing with a token under 32 characters. Replies are ignored when the token or
        /// endpoint changed while the request was pending.
        /// </summary>
        private void RefreshIdentity(bool interactive){if(preview||token.Text.Trim().Length<32)return;string expectedToken=token.Text;string expectedEndpoint=endpoint.Text;
            try{Job("identity",null,true,delegate(Dictionary<string,object> d,string error){
                if(expectedToken!=token.Text||expectedEndpoint!=endpoint.Text)return;
                // The two lab flags are captured before InvalidateIdentity and written back after
                // it, and restoreLabTransport is also set when transport index 3 is selected.
                // Errors are shown only for interactive checks or a pending lab auto-connect.
                if(error!=""){bool restoreLab=restoreLabTransport||transportMode.SelectedIndex==3;bool lab=pendingLabAutoConnect;InvalidateIdentity();restoreLabTransport=restoreLab;pendingLabAutoConnect=lab;if(interactive||lab)ShowError(error);return;}
                accountAdmin=S(d,"role")=="admin";identityStatus.Text=S(d,"name")+" · "+S(d,"role");if(!accountAdmin)InvalidateIdentity();
                // Failures to send the request are reported only for interactive checks.
                if(accountAdmin){GrantLabAccess();if(!tabs.TabPages.Contains(usersPage))tabs.TabPages.Add(usersPage);ReloadUsers();if(interactive)tabs.SelectedTab=usersPage;}else if(interactive)footer.Text="Пользователь: "+S(d,"name")+". Администрирование недоступно.";});}catch(Exception ex){if(interactive)ShowError(ex.Message);}
        }
        /// <summary>
        /// Admin only. A failed listing also invalidates the identity.
        /// </summary>
        private void ReloadUsers(){if(!accountAdmin)return;try{Job("users-list",null,true,delegate(Dictionary<string,object> d,string error){
            if(error!=""){InvalidateIdentity();ShowError(error);return;}
            // The preferred id comes from a just-created user, or else from the current selection.
            // preferredUserID is cleared so it applies to one reload only.
            string preferred=preferredUserID;Dictionary<string,object> previous=SelectedUser();if(preferred==""&&previous!=null)preferred=S(previous,"id");preferredUserID="";userList.Items.Clear();if(!d.ContainsKey("users"))return;
            // Key revocation outranks the user's disabled flag in the state column. The profile
            // column shows a QR code only for recoverable, unrevoked keys.
            foreach(object value in (IEnumerable)d["users"]){Dictionary<string,object> record=Dict(value);ListViewItem item=new ListViewItem(S(record,"name"));item.SubItems.Add(S(record,"role"));Dictionary<string,object> key=UserKey(record);item.SubItems.Add(Flag(key,"revoked")?"Ключ отозван":Flag(record,"disabled")?"Отключён":"Активен");item.SubItems.Add(Flag(key,"revoked")?"Недоступен":Flag(key,"recoverable")?"QR доступен":"Нужно подключение");item.Tag=record;userList.Items.Add(item);}
            // Selection order is the preferred id first, then the first non-admin, then the first
            // row. For [admin, alice, bob], preferring bob selects bob, and no preference selects
            // alice.
            ListViewItem selectedNow=null;foreach(ListViewItem item in userList.Items){Dictionary<string,object> record=Dict(item.Tag);if(S(record,"id")==preferred){selectedNow=item;break;}if(selectedNow==null && S(record,"role")!="admin")selectedNow=item;}if(selectedNow==null && userList.Items.Count>0)selectedNow=userList.Items[0];if(selectedNow!=null)selectedNow.Selected=true;});}catch(Exception ex){ShowError(ex.Message);}}
        private Dictionary<string,object> SelectedUser(){return userList.SelectedItems.Count==0?null:Dict(userList.SelectedItems[0].Tag);}
        /// <summary>
        /// A missing key counts as false.
        /// </summary>
        private bool Flag(Dictionary<string,object> value,string name){return value.ContainsKey(name)&&Convert.ToBoolean(value[name]);}
    }

}
