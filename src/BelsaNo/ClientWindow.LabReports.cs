/*
 * Builds the diagnostic "lab" incident reports and drives the autosave, validation and reconnect
 * logic for the network exclusion fields. CaptureLab deserializes snapshotJSON, copies selected
 * keys into a report dictionary and formats summary lines with the helper methods that sit before
 * it. It writes incident.json and summary.txt into a fresh run folder, then, unless the capture is
 * local-only, runs a "lab-probes" job and rewrites both files with the probe rows. Edits to the
 * site list and DNS field are debounced into SaveNetworkExclusions, which persists the fields and
 * asks for a site analysis whose result feeds RefreshNetworkHint. Connection requests record a
 * policy signature, so RefreshReconnectState can compare what was applied with the current draft
 * and offer a reconnect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Windows.Forms;

namespace BelsaNo {
    sealed partial class ClientWindow : Form {
        /// <summary>
        /// Counts as observed each cycle whose frame carries "sockets", and counts as measured each
        /// socket entry that has a "delta"; retransmits and acked bytes are summed only over those
        /// deltas. maxQueue is the largest single "unsentBytes" value seen on any socket, not a
        /// sum. With 5 cycles, 3 of which have sockets but none with a delta, the result is the
        /// short form ending "3/5".
        /// </summary>
        string SocketTimelineSummary(Dictionary<string,object>[] timeline) {
            var observed=0; var measured=0; double retransmits=0,acked=0,maxQueue=0;
            foreach(var cycle in timeline) {
                if(!cycle.ContainsKey("frame")) continue;
                var frame=Dict(cycle["frame"]);
                if(frame.ContainsKey("sockets")) {
                    observed++;
                    foreach(var item in (System.Collections.IEnumerable)frame["sockets"]) {
                        var socket=Dict(item);
                        if(socket.ContainsKey("tcp")) maxQueue=Math.Max(maxQueue,N(Dict(socket["tcp"]),"unsentBytes"));
                        if(socket.ContainsKey("delta")) {
                            var delta=Dict(socket["delta"]);
                            measured++;
                            retransmits += N(delta,"retransmits");
                            acked += N(delta,"ackedBytes");
                        }
                    }
                }
            }
            if(measured==0) return "Недостаточно последовательных замеров TCP · ответов VPS "+observed+"/"+timeline.Length;
            return "Телеметрия за наблюдаемые интервалы · ответов VPS "+observed+"/"+timeline.Length+" · повторов "+retransmits+" · подтверждено "+Bytes(acked)+" · максимум очереди одного сокета "+Bytes(maxQueue);
        }

        /// <summary>
        /// Returns "0" when the stage is missing; otherwise the stage's "bytes" value formatted
        /// with "0", so it is rounded to a whole number.
        /// </summary>
        string FlowBytes(Dictionary<string,object> flow,string stage) {
            return flow.ContainsKey(stage)?N(Dict(flow[stage]),"bytes").ToString("0"):"0";
        }

        /// <summary>
        /// Scans from the newest cycle backwards and reports only the first cycle that has both
        /// "waits" and "frame"; every exit path returns after that one cycle. If its frame lacks
        /// the flowTracing flag, a server-update notice is added and older cycles are not tried.
        /// When no cycle qualifies, nothing is added.
        /// </summary>
        void AddFlowSummary(List<string> lines,Dictionary<string,object>[] timeline) {
            for(var frameIndex=timeline.Length-1;frameIndex>=0;frameIndex--) {
                var cycle=timeline[frameIndex];
                if(!cycle.ContainsKey("waits") || !cycle.ContainsKey("frame")) continue;
                var frame=Dict(cycle["frame"]);
                if(!Flag(frame,"flowTracing")) {
                    lines.Add("Для отметок передачи на VPS требуется обновление сервера.");
                    return;
                }
                // Indexes the VPS flows by their "flow" id so each client wait can be matched; if
                // an id repeats, the later entry overwrites the earlier one.
                var flows=new Dictionary<string,Dictionary<string,object>>();
                if(frame.ContainsKey("flows")) foreach(var item in (System.Collections.IEnumerable)frame["flows"]) {
                    var flow=Dict(item); flows[S(flow,"flow")]=flow;
                }
                lines.Add("Ожидания TCP на "+S(cycle,"clientUTC")+" · объём в байтах с открытия потока");
                foreach(var item in (System.Collections.IEnumerable)cycle["waits"]) {
                    var wait=Dict(item); var id=S(wait,"flow");
                    var app=S(wait,"app"); var kind=S(wait,"kind");
                    // Any kind other than "open" or "after-data" is labelled as waiting for a
                    // response. ms is shown in seconds with one decimal, e.g. 1530 becomes "1.5".
                    var text=(app==""?"Приложение неизвестно":app)+" · #"+id+" · "+(kind=="open"?"открытие":kind=="after-data"?"ожидание после данных":"ожидание ответа")+" "+(N(wait,"ms")/1000).ToString("0.0")+" с";
                    Dictionary<string,object> vpsFlow;
                    if(flows.TryGetValue(id,out vpsFlow)) {
                        // Interleaves the client-side stages from the wait with the VPS-side
                        // stages from the matched flow, so the line reads in the order the bytes
                        // travelled.
                        text += " · клиент записал "+FlowBytes(wait,"clientWrite")+" → VPS записал сайту "+FlowBytes(vpsFlow,"targetWrite")+" · VPS прочитал "+FlowBytes(vpsFlow,"targetRead")+" → передал HTTP/2 "+FlowBytes(vpsFlow,"http2Flushed")+" → клиент прочитал "+FlowBytes(wait,"clientRead");
                        if(vpsFlow.ContainsKey("closedUnixMS")) text+=" · на VPS поток завершён";
                    } else text += " · поток отсутствовал при опросе VPS";
                    lines.Add(text);
                }
                return;
            }
        }

        /// <summary>
        /// Subtracts the baseline from the current count for each category; a null baseline
        /// subtracts 0 and yields session totals. For example, direct 12 with a baseline of 5
        /// prints 7.
        /// </summary>
        string FailureBreakdown(Dictionary<string,object> counts,Dictionary<string,object> baseline) {
            return "напрямую "+(N(counts,"direct")-(baseline==null?0:N(baseline,"direct")))+" · через туннель "+(N(counts,"tunnel")-(baseline==null?0:N(baseline,"tunnel")))+" · до выбора маршрута "+(N(counts,"beforeRoute")-(baseline==null?0:N(baseline,"beforeRoute")));
        }

        /// <summary>
        /// Returns at once unless the account is admin, no capture is running, and a session id and
        /// folder exist. The next-capture time is pushed 60 s ahead before any work, so a failed
        /// capture still waits out the interval. labIdentity is copied so a probe reply that
        /// arrives after the identity changes is dropped.
        /// </summary>
        void CaptureLab(string reason,bool localOnly=false) {
            if(!accountAdmin || labBusy || labSession=="" || labDir=="") return;
            var next=labClock.ElapsedMilliseconds+60000;
            if(localOnly) nextLocalIncident=next; else nextAutomatic=next;
            labBusy=true; captureLab.Enabled=false; var identity=labIdentity;
            // The folder name uses the UTC time to the millisecond plus six hex characters of a
            // new GUID, so two captures in the same millisecond still get separate folders.
            var dir=Path.Combine(labDir,"run-"+DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss-fff")+"Z-"+Guid.NewGuid().ToString("N").Substring(0,6));
            try {
                Directory.CreateDirectory(dir);
                var snapshot=json.Deserialize<Dictionary<string,object>>(snapshotJSON);
                var report=new Dictionary<string,object> {{"version",Program.ApplicationVersion},{"utc",DateTime.UtcNow.ToString("o")},{"session",labSession},{"reason",reason},{"samples",labSamples.ToArray()}};
                // The socket timeline is trimmed relative to the current clock before it is
                // copied, so the report and the summary use the same array.
                TrimSocketTimeline(labClock.ElapsedMilliseconds);
                var timeline=socketSamples.ToArray();
                report["socketTimeline"]=timeline;
                if(snapshot.ContainsKey("transportPool")) report["transportPool"]=snapshot["transportPool"];
                var summaryTitle=DateTime.Now.ToString("G")+" · "+reason;
                var lines=new List<string> {summaryTitle};
                // Only keys present in the snapshot are copied, so older snapshots without lab
                // fields still produce a report.
                foreach(var key in new[]{"labAdmission","labAdmissionDrops","labSites","labSiteFailures"}) if(snapshot.ContainsKey(key)) report[key]=snapshot[key];
                // A completed drop already owns its peer/address fields. Do not rejoin it to the newest
                // site attempt: that would name an unrelated websites instead of the rejected traffic.
                if(snapshot.ContainsKey("labAdmission")) {
                    var admission=Dict(snapshot["labAdmission"]);
                    lines.Add("Места TUN · занято "+S(admission,"used")+"/"+S(admission,"limit")+" · максимум "+S(admission,"peak")+" · отказов до выбора маршрута "+S(admission,"rejected"));
                    if(snapshot.ContainsKey("labAdmissionDrops")) {
                        Dictionary<string,object> drop=null;
                        // The loop keeps only the last element of the drop list; an empty list
                        // leaves drop null and no line is added.
                        foreach(var item in (System.Collections.IEnumerable)snapshot["labAdmissionDrops"]) drop=Dict(item);
                        if(drop!=null) lines.Add("Последний отказ "+S(drop,"utc")+" · "+S(drop,"network")+" порт "+S(drop,"port")+" · напрямую "+S(drop,"direct")+" · туннель "+S(drop,"tunnel")+" · DNS "+S(drop,"dns"));
                    }
                }
                if(snapshot.ContainsKey("labSites")) {
                    lines.Add("Наблюдаемые сайты · последние события сеанса");
                    foreach(var item in (System.Collections.IEnumerable)snapshot["labSites"]) {
                        var site=Dict(item);
                        // The RCODE part appears only when "rcode" exists, but answer addresses
                        // are appended whenever present, even without it.
                        var dns=site.ContainsKey("rcode")?" · RCODE "+S(site,"rcode")+" · ответов "+N(site,"answerCount"):"";
                        if(site.ContainsKey("answerAddresses")) dns += " · "+S(site,"answerAddresses");
                        var http=site.ContainsKey("http")?" · HTTP "+S(site,"http"):"";
                        lines.Add(S(site,"utc")+" · "+S(site,"domain")+" · "+S(site,"stage")+" "+S(site,"result")+dns+http+" · "+N(site,"elapsedMS")+" мс");
                    }
                }
                if(snapshot.ContainsKey("flowFailures")) {
                    var failures=Dict(snapshot["flowFailures"]);
                    report["flowFailures"]=failures;
                    lines.Add("Ошибки с начала сеанса · "+FailureBreakdown(failures,null));
                    // An interval line needs more than one sample and a "flowFailures" entry on
                    // the sample returned by Peek, which serves as the baseline.
                    if(labSamples.Count>1 && labSamples.Peek().ContainsKey("flowFailures")) lines.Add("За записанный интервал · "+FailureBreakdown(failures,Dict(labSamples.Peek()["flowFailures"])));
                }
                if(snapshot.ContainsKey("udpIPv6Unavailable")) {
                    report["udpIPv6Unavailable"]=snapshot["udpIPv6Unavailable"];
                    lines.Add("UDP к недоступному IPv6 · отклонено локально за сеанс: "+S(snapshot,"udpIPv6Unavailable"));
                }
                if(snapshot.ContainsKey("directFailureGroups")) {
                    report["directFailureGroups"]=snapshot["directFailureGroups"];
                    // Present the most significant rows first.
                    var groups=new List<Dictionary<string,object>>();
                    foreach(var item in (System.Collections.IEnumerable)snapshot["directFailureGroups"]) groups.Add(Dict(item));
                    // Sorts by "count" in descending order, because the comparison has b and a
                    // swapped.
                    groups.Sort(delegate(Dictionary<string,object> a,Dictionary<string,object> b){return N(b,"count").CompareTo(N(a,"count"));});
                    lines.Add("Отказы прямого подключения через сетевой интерфейс (в обход VPS):");
                    foreach(var group in groups) lines.Add(S(group,"count")+" × "+S(group,"app")+" · "+S(group,"network").ToUpperInvariant()+" · "+S(group,"family")+" · "+S(group,"reason")+(group.ContainsKey("code")?" ("+S(group,"code")+")":""));
                    if(snapshot.ContainsKey("otherDirectFailures")) {
                        report["otherDirectFailures"]=snapshot["otherDirectFailures"];
                        lines.Add("Другие сочетания: "+S(snapshot,"otherDirectFailures"));
                    }
                }
                lines.Add(SocketTimelineSummary(timeline));
                AddFlowSummary(lines,timeline);
                // A local-only capture skips the probe job, so it stores a placeholder probe value
                // and an empty error in the report.
                if(localOnly) {
                    report["probes"]=new {x=false,y=new object[0]};
                    report["error"]="";
                    lines.Add("Срез локальной ошибки. Использованы фоновые измерения.");
                }
                File.WriteAllText(Path.Combine(dir,"incident.json"),json.Serialize(report));
                var summary=string.Join(Environment.NewLine,lines);
                // The on-line path adds a "results not yet received" line; the probe callback
                // later overwrites summary.txt with the complete lines.
                File.WriteAllText(Path.Combine(dir,"summary.txt"),localOnly?summary:summary+Environment.NewLine+"Результаты проверки ещё не получены.");
                if(localOnly) {
                    labBusy=false;
                    labStatus.Text="Срез сохранён · "+DateTime.Now.ToString("T");
                    ReloadLabHistory();
                    return;
                }
                labStatus.Text="Проверяем соединения…";
                // The callback records the probe data and error in the same report and lines
                // objects, then rewrites both files through WriteSettingsAtomically, so a reader
                // never sees a half-written file.
                Job("lab-probes",new Dictionary<string,object>{{"session",labSession}},true,delegate(Dictionary<string,object> d,string error) {
                    if(identity!=labIdentity) return;
                    labBusy=false;
                    try {
                        report["probes"]=d; report["error"]=error;
                        WriteSettingsAtomically(Path.Combine(dir,"incident.json"),System.Text.Encoding.UTF8.GetBytes(json.Serialize(report)));
                        if(error!="") lines.Add(error);
                        // Rows are added only when "connections" is present and enumerable; server
                        // details are appended only when the row carries a "server" entry.
                        if(d.ContainsKey("connections") && d["connections"] is System.Collections.IEnumerable) foreach(var item in (System.Collections.IEnumerable)d["connections"]) {
                            var c=Dict(item);
                            var row=S(c,"slot")+" · "+S(c,"status")+" · "+S(c,"elapsedMS")+" мс";
                            if(c.ContainsKey("server")) {
                                var server=Dict(c["server"]);
                                row+=" · потоки VPS "+S(server,"streams")+"/"+S(server,"limit");
                                if(S(server,"socketID")!="") row+=" · "+S(server,"socketID");
                                if(server.ContainsKey("tcp")) {
                                    var tcp=Dict(server["tcp"]);
                                    // rttUs is converted to milliseconds with one decimal, e.g.
                                    // 23456 becomes "23.5".
                                    row+=" · RTT "+(N(tcp,"rttUs")/1000).ToString("0.0")+" мс · повторы за жизнь сокета "+S(tcp,"totalRetrans");
                                }
                            }
                            lines.Add(row);
                        }
                        WriteSettingsAtomically(Path.Combine(dir,"summary.txt"),System.Text.Encoding.UTF8.GetBytes(string.Join(Environment.NewLine,lines)));
                        labStatus.Text="Срез сохранён · "+DateTime.Now.ToString("T");
                        ReloadLabHistory();
                    } catch(Exception ex) { labStatus.Text="Ошибка записи отчёта · "+ex.Message; }
                });
            } catch(Exception ex) {
                // A failure before the job starts (folder creation, deserialization, first writes)
                // clears the busy flag and shows the exception text.
                labBusy=false;
                labStatus.Text=ex.Message;
                ReloadLabHistory();
            }
        }
        /// <summary>
        /// True when the last save failed, the last site check failed, site issues were reported,
        /// or the DNS text is not valid.
        /// </summary>
        bool ExceptionsNeedAttention { get { return networkSaveFailed || siteCheckFailed || siteProblems!="" || !ValidDNS(tunDNS.Text.Trim()); } }
        static bool ValidDNS(string value) {
            IPAddress address;
            if(value.Contains("%") || !IPAddress.TryParse(value,out address)) return false;
            if(value.Contains(":")) return true; // native stack defines the valid IPv6 alphabet
            string[] parts=value.Split(new char[] {'.'});
            if(parts.Length!=4) return false;
            foreach(var part in parts) {
                int octet;
                // Canonical dotted decimal only; reject leading zeros and sign/space text.
                if(!int.TryParse(part,out octet) || octet<0 || octet>255 || octet.ToString()!=part) return false;
            }
            return true;
        }
        /// <summary>
        /// Falls back to the last saved valid address while the typed text is invalid, so
        /// incomplete input never becomes the DNS that is used.
        /// </summary>
        string EffectiveTunDNS() { return ValidDNS(tunDNS.Text.Trim())?tunDNS.Text.Trim():lastValidTunDNS; }

        /// <summary>
        /// Each text edit restarts a 400 ms timer and the save runs on its tick, so typing produces
        /// one save after a pause. The checkbox, leaving either field, switching tabs and
        /// deactivating the window all save immediately.
        /// </summary>
        void InitNetworkAutosave() {
            networkSaveTimer=new System.Windows.Forms.Timer {Interval=400};
            networkSaveTimer.Tick+=delegate { networkSaveTimer.Stop(); SaveNetworkExclusions(); };
            bypassSites.TextChanged+=delegate {
                // Text changes raised while bypassSites.Highlighting is set are ignored, so they
                // neither mark a check pending nor restart the timer.
                if(bypassSites.Highlighting) return;
                networkSaveTimer.Stop();
                siteCheckPending=true; RefreshNetworkHint(); networkSaveTimer.Start();
            };
            tunDNS.TextChanged+=delegate { networkSaveTimer.Stop(); RefreshNetworkHint(); networkSaveTimer.Start(); };
            allowLAN.CheckedChanged+=delegate { SaveNetworkExclusions(); };
            bypassSites.Leave+=delegate { SaveNetworkExclusions(); };
            tunDNS.Leave+=delegate { SaveNetworkExclusions(); };
            tabs.SelectedIndexChanged+=delegate { SaveNetworkExclusions(); };
            Deactivate+=delegate { SaveNetworkExclusions(); };
            Disposed+=delegate { networkSaveTimer.Dispose(); };
            RefreshNetworkHint();
        }
        /// <summary>
        /// Reports success without saving while the form is closing or disposed. It persists only
        /// when a field differs from its savedFields snapshot; the snapshots are refreshed only
        /// after PersistSection succeeds. A site check is requested whenever the text differs from
        /// the last checked draft, even if nothing was saved.
        /// </summary>
        bool SaveNetworkExclusions() {
            if(closing || Disposing || IsDisposed) return true;
            if(networkSaveTimer!=null) networkSaveTimer.Stop();
            bool changed=FieldChanged(bypassSites) || FieldChanged(tunDNS) || FieldChanged(allowLAN);
            if(changed) {
                try {
                    var config=PersistedSettings();
                    config["bypassSites"]=Lines(bypassSites.Text);
                    // The raw text is stored next to the parsed lines so that lines the analyzer
                    // rejects survive a restart.
                    config["bypassSitesDraft"]=bypassSites.Text; // preserve parser problem lines
                    config["tunDNSDraft"]=tunDNS.Text;
                    // tunDNS stores the effective address, while tunDNSDraft keeps exactly what
                    // was typed.
                    config["tunDNS"]=EffectiveTunDNS(); config["blockLAN"]=!allowLAN.Checked;
                    PersistSection(config);
                    lastValidTunDNS=S(config,"tunDNS");
                    foreach(var field in new Control[]{bypassSites,tunDNS,allowLAN}) savedFields[field]=FieldValue(field);
                    networkSaveFailed=false; RefreshSaveState();
                } catch { networkSaveFailed=true; }
            }
            if(checkedSiteDraft!=bypassSites.Text) RequestSiteValidation();
            RefreshNetworkHint();
            return !networkSaveFailed;
        }
        void RequestSiteValidation() {
            if(preview || engineInput==null) return;
            // raw is captured so that ApplySiteAnalysis can discard a result that no longer
            // matches the field.
            var raw=bypassSites.Text; siteCheckPending=true; RefreshNetworkHint();
            try { Job("sites-analyze",new Dictionary<string,object>{{"raw",raw}},false,delegate(Dictionary<string,object> data,string error){ApplySiteAnalysis(raw,data,error);}); }
            catch { siteCheckFailed=true; siteCheckPending=false; RefreshNetworkHint(); }
        }
        /// <summary>
        /// On success it marks raw as checked, highlights every reported line and lists at most
        /// three messages. With 5 issues it shows 3 messages, "Ещё строк с ошибками: 2." and the
        /// note that the faulty lines are saved but not applied.
        /// </summary>
        void ApplySiteAnalysis(string raw,Dictionary<string,object> data,string error) {
            // A newer edit owns the result box; stale checks must not clear its progress.
            if(raw!=bypassSites.Text) return;
            // An error leaves checkedSiteDraft unchanged, so the next save requests the check
            // again.
            siteCheckPending=false; siteCheckFailed=error!="";
            if(siteCheckFailed) { RefreshNetworkHint(); return; }
            checkedSiteDraft=raw;
            var lines=new System.Collections.Generic.List<int>(); var items=new List<string>();
            if(data.ContainsKey("issues")) foreach(var item in (System.Collections.IEnumerable)data["issues"]) {
                var issue=Dict(item); int line=(int)N(issue,"line"); lines.Add(line);
                if(items.Count<3) items.Add("Строка "+line+": "+S(issue,"message")+".");
            }
            if(lines.Count>3) items.Add("Ещё строк с ошибками: "+(lines.Count-3)+".");
            if(lines.Count>0) items.Add("Строки с ошибками сохранены, но не применяются.");
            siteProblems=string.Join(Environment.NewLine,items.ToArray());
            bypassSites.HighlightLines(lines);
            RefreshNetworkHint();
        }
        /// <summary>
        /// The hint text gives priority to a save failure, then to a check failure, and only then
        /// to the pending or saved status; site issues and the DNS warning come before these.
        /// </summary>
        void RefreshNetworkHint() {
            if(networkSaveHint==null) return;
            var parts=new System.Collections.Generic.List<string>();
            if(siteProblems!="") parts.Add(siteProblems);
            bool dnsInvalid=!ValidDNS(tunDNS.Text.Trim());
            tunDNS.ForeColor=dnsInvalid?TerminalTheme.Error:ink;
            if(dnsInvalid) parts.Add("DNS: укажите полный IP-адрес. Пока используется "+lastValidTunDNS+".");
            if(networkSaveFailed) parts.Add("Не удалось сохранить. Нажмите здесь, чтобы повторить.");
            else if(siteCheckFailed) parts.Add("Не удалось проверить исключения. Нажмите здесь, чтобы повторить.");
            else parts.Add(siteCheckPending?"Проверка и автосохранение…":"Сохранено автоматически. Изменения применятся при следующем подключении.");
            networkSaveHint.Text=string.Join(Environment.NewLine,parts.ToArray());
            networkSaveHint.ForeColor=ExceptionsNeedAttention?TerminalTheme.Error:muted;
            HighlightTerminalNavigation();
        }
        /// <summary>
        /// Both signature methods serialize the same anonymous shape, so their strings can be
        /// compared directly; a missing "blockLAN" counts as false.
        /// </summary>
        string PolicySignature(Dictionary<string,object> config) {
            return json.Serialize(new {x=Lines(SavedLines(config,"bypassApps")),y=Lines(SavedLines(config,"bypassSites")),z=S(config,"tunDNS"),__=config.ContainsKey("blockLAN") && Convert.ToBoolean(config["blockLAN"])});
        }
        string DraftPolicySignature() {
            // Uses the effective DNS, so typing an invalid address does not on its own make the
            // applied policy look stale.
            return json.Serialize(new {x=Lines(bypassApps.Text),y=Lines(bypassSites.Text),z=EffectiveTunDNS(),__=!allowLAN.Checked});
        }
        /// <summary>
        /// A zero id means nothing was sent; in that case nothing is tracked and the connect button
        /// stays enabled.
        /// </summary>
        void BeginConnection(Dictionary<string,object> config) {
            int id=Send("connect",config);
            if(id!=0) { connectionRequests[id]=PolicySignature(config); connect.Enabled=false; }
        }
        // Return true when the reply belongs to a tracked connection request.
        bool HandleConnectionReply(Dictionary<string,object> reply) {
            int id=(int)N(reply,"id"); string signature;
            if(!connectionRequests.TryGetValue(id,out signature)) return false;
            connectionRequests.Remove(id);
            // appliedExclusions is updated only on success; an error reply leaves the previous
            // signature in place.
            if(S(reply,"error")=="") appliedExclusions=signature; else ShowError(S(reply,"error"));
            RefreshReconnectState();
            return true;
        }
        /// <summary>
        /// Does nothing while a reconnect is pending or in preview, and continues only if both
        /// exclusion saves succeed. The config is read after saving, so it contains the new values.
        /// The actual connect happens later in AdvanceReconnect.
        /// </summary>
        void ReconnectForExclusions() {
            if(preview || reconnectConfig!=null) return;
            bool sitesSaved=SaveApplicationExclusions();
            bool networkSaved=SaveNetworkExclusions();
            if(!sitesSaved || !networkSaved) return;
            try {
                var config=PersistedSettings();
                if(Send("disconnect",null)==0) return;
                reconnectConfig=config; RefreshReconnectState();
            } catch(Exception ex) { ShowError("Не удалось переподключиться: "+ex.Message); }
        }
        void AdvanceReconnect(string state) {
            currentConnectionState=state;
            // Connects only when a reconnect is pending and the state reaches "disconnected" or
            // "error"; the pending config is cleared first, so it is used once.
            if(reconnectConfig==null || closing || (state!="disconnected" && state!="error")) return;
            var config=reconnectConfig; reconnectConfig=null; BeginConnection(config);
        }
        void CancelReconnect() { reconnectConfig=null; RefreshReconnectState(); }
        /// <summary>
        /// The controls show while a reconnect is pending, or while connected, degraded or
        /// connecting with a draft that differs from the applied signature. A null
        /// appliedExclusions never counts as stale. The button is clickable only when connected or
        /// degraded, not testing, and no reconnect is pending.
        /// </summary>
        void RefreshReconnectState() {
            if(exclusionsReconnect==null) return;
            bool active=currentConnectionState=="connected" || currentConnectionState=="degraded" || currentConnectionState=="connecting";
            bool stale=appliedExclusions!=null && appliedExclusions!=DraftPolicySignature();
            bool visible=(reconnectConfig!=null) || (active && stale);
            exclusionsReconnectHint.Visible=visible; exclusionsReconnect.Visible=visible;
            exclusionsReconnectHint.Text="Для применения надо переподключиться";
            exclusionsReconnect.Text=reconnectConfig!=null?"Переподключение…":"Переподключиться";
            exclusionsReconnect.Enabled=visible && reconnectConfig==null && !connectionTesting && (currentConnectionState=="connected" || currentConnectionState=="degraded");
        }

    }
}
