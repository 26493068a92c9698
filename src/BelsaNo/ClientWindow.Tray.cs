/*
 * Draws the colored status icons and builds the notification-area icon and its menu, which can
 * open the window, connect or disconnect, and exit. A left click starts a timer one double-click
 * interval long, and the window opens only when it fires. A double click stops that timer, toggles
 * the connection and ignores single clicks for one more interval. Minimizing the form hides it to
 * the tray.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BelsaNo {
    sealed partial class ClientWindow : Form {
        /// <summary>
        /// Draws on a 32x32 bitmap and converts it to an icon handle. The Icon is cloned before
        /// DestroyIcon releases the handle, so the returned icon keeps its own copy.
        /// </summary>
        static Icon StatusIcon(Color color) {
            using(var bitmap=new Bitmap(32,32)) {
                using(var graphics=Graphics.FromImage(bitmap))
                using(var fill=new SolidBrush(color))
                using(var outline=new Pen(Color.White,2.8f)) {
                    graphics.SmoothingMode=SmoothingMode.AntiAlias;
                    graphics.Clear(Color.Transparent);
                    using (var plate=new SolidBrush(TerminalTheme.Background)) graphics.FillRectangle(plate,1,1,30,30);
                    using (var border=new Pen(color,1.5f)) graphics.DrawRectangle(border,2,2,28,28);
                    // The pen is created white and recolored here, so the symbol matches the
                    // border color.
                    outline.Color=color; outline.StartCap=outline.EndCap=LineCap.Round;
                    // In GDI+ angles run clockwise, so the arc goes from -45° to 225° and leaves a
                    // 90° gap at the top, where the vertical line is drawn.
                    graphics.DrawArc(outline,9,9,14,14,-45,270);
                    graphics.DrawLine(outline,16,6,16,15);
                }
                var handle=bitmap.GetHicon();
                try { return (Icon)Icon.FromHandle(handle).Clone(); }
                finally { DestroyIcon(handle); }
            }
        }
        void InitTray() {
            trayGreen=StatusIcon(TerminalTheme.Accent);
            trayRed=StatusIcon(Color.FromArgb(255,110,110));
            trayMenu=new System.Windows.Forms.ContextMenuStrip {BackColor=TerminalTheme.Background,ForeColor=TerminalTheme.Accent,Font=new Font("Consolas",10),RenderMode=System.Windows.Forms.ToolStripRenderMode.System};
            trayStatus=new System.Windows.Forms.ToolStripMenuItem("Отключено"){Enabled=false};
            trayConnect=new System.Windows.Forms.ToolStripMenuItem("Подключиться");
            trayDisconnect=new System.Windows.Forms.ToolStripMenuItem("Отключиться");
            var show=new System.Windows.Forms.ToolStripMenuItem("Открыть NOx >");
            var exit=new System.Windows.Forms.ToolStripMenuItem("Выйти");
            trayMenu.Items.AddRange(new System.Windows.Forms.ToolStripItem[]{trayStatus,new System.Windows.Forms.ToolStripSeparator(),show,trayConnect,trayDisconnect,new System.Windows.Forms.ToolStripSeparator(),exit});
            show.Click+=delegate{ShowMainWindow();};
            trayConnect.Click+=delegate{if(trayConnect.Enabled) ToggleConnection();};
            trayDisconnect.Click+=delegate{if(trayDisconnect.Enabled) ToggleConnection();};
            exit.Click+=delegate{ExitApplication();};
            // A left-button equivalent to the context menu's Open item. Windows does not
            // reliably deliver two DoubleClick events to an always-visible notify icon,
            // so delay an ordinary single click just long enough to recognize a double.
            trayClickTimer=new Timer {Interval=Math.Max(1,SystemInformation.DoubleClickTime)};
            // Fires only if no double click stopped it within the interval, and then opens the
            // main window.
            trayClickTimer.Tick+=delegate{trayClickTimer.Stop(); ShowMainWindow();};
            trayIcon=new System.Windows.Forms.NotifyIcon {Icon=trayRed,Text="NOx > "+Program.ApplicationVersion+" · Отключено",ContextMenuStrip=trayMenu,Visible=!preview};
            trayIcon.MouseClick+=delegate(object sender,MouseEventArgs e){
                if(e.Button==MouseButtons.Left) QueueTraySingleClick();
            };
            trayIcon.MouseDoubleClick+=delegate(object sender,MouseEventArgs e){
                if(e.Button==MouseButtons.Left) TrayDoubleClick();
            };
            // Opening the context menu cancels a pending single click, so the window does not also
            // open.
            trayMenu.Opening+=delegate {trayClickTimer.Stop();};
            Resize+=delegate {
                if(preview) return;
                // While the window is visible and not minimized, its state is remembered.
                if(WindowState==FormWindowState.Minimized) HideToTray(); else if(Visible) lastVisibleState=WindowState;
            };
            FormClosed+=delegate {DisposeTray();};
            applicationIcon=Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
            if(applicationIcon!=null) Icon=applicationIcon;
            UpdateTray("disconnected");
        }
        void QueueTraySingleClick() {
            // Ignore the synthetic pair that immediately follows a real Windows double-click.
            if(DateTime.UtcNow<ignoreTraySinglesUntil) return;
            trayClickTimer.Stop();
            trayClickTimer.Start();
        }
        void TrayDoubleClick() {
            trayClickTimer.Stop();
            // Single clicks are ignored for one double-click interval after the toggle.
            ignoreTraySinglesUntil=DateTime.UtcNow.AddMilliseconds(SystemInformation.DoubleClickTime);
            ToggleConnection();
        }
    }
}
