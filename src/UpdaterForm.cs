/*
 * Runs the single window of a desktop updater for a pack folder. The user picks a folder and an
 * update endpoint, and both are saved to a settings file under local application data. A check
 * runs on a worker thread under Core.Lock: it fetches and parses a manifest, then asks
 * Core.Inspect for a Plan that drives the summary text, the update button and the extra-file
 * checkbox. An update reuses that stored plan, runs Core.Recover and Core.Apply under the same
 * lock, and reports text and byte progress back through UI. The busy and applying flags, plus one
 * CancellationTokenSource per operation, gate the buttons, cancellation and closing the window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WorldZero
{
    public class UpdaterForm : Form
    {
        private readonly Color dim=Color.FromArgb(166,172,192);
        private readonly Color green=Color.FromArgb(167,239,146);
        private readonly Color pink=Color.FromArgb(221,165,248);
        /// <summary>
        /// Loaded in the constructor and written back by Save whenever the folder or endpoint
        /// changes; it never becomes null, because failed or empty loads fall back to new
        /// Preferences.
        /// </summary>
        private Preferences settings;
        private string settingsPath;
        private Label folder,installed,latest,badge,summary,percent,status;
        private TextBox log;
        private VioletProgress progress;
        private VioletButton check,update,cancel,browse,server;
        private CheckBox remove;
        /// <summary>
        /// Result of the last successful check. It is cleared whenever the folder or endpoint
        /// changes or an update finishes, so the update button needs a new check before it is
        /// enabled again.
        /// </summary>
        private Plan plan;
        /// <summary>
        /// Created fresh at the start of each check or update and set back to null in its finally
        /// block; the cancel button and FormClosing test it for null before cancelling.
        /// </summary>
        private CancellationTokenSource cancellation;
        /// <summary>
        /// busy is true for the whole check or update. applying turns true only once Core.Apply
        /// reports that files are being replaced, and from then on cancelling and closing the
        /// window are refused.
        /// </summary>
        private bool busy,applying;
        /// <summary>
        /// Backup location returned by the last successful Apply, opened by the backups link in
        /// preference to the transactions folder.
        /// </summary>
        private string lastBackup;
        /// <summary>
        /// Millisecond timestamp of the last progress repaint, used to throttle updates to roughly
        /// one per 100 ms.
        /// </summary>
        private long lastProgress;

        public UpdaterForm()
        {
            // If the icon cannot be extracted, the window keeps its default icon instead of
            // failing to open.
            try{Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);}catch{}
            Text="World-Zero · Обновление сборки";ClientSize=new Size(1080,740);MinimumSize=new Size(980,740);StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(11,14,24);ForeColor=Color.FromArgb(240,241,250);Font=new Font("Segoe UI",10);AutoScaleMode=AutoScaleMode.Dpi;
            settingsPath=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"WorldZeroUpdater","settings.json");settings=new Preferences();
            // A missing, unreadable or null-deserialising settings file leaves the defaults from
            // the previous line in place.
            try{if(File.Exists(settingsPath))settings=Core.Json.Deserialize<Preferences>(File.ReadAllText(settingsPath))??new Preferences();}catch{}
            var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(28),ColumnCount=1,RowCount=5,BackColor=BackColor};
            root.RowStyles.Add(new RowStyle(SizeType.Absolute,80));root.RowStyles.Add(new RowStyle(SizeType.Absolute,94));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,66));root.RowStyles.Add(new RowStyle(SizeType.Absolute,38));
            Controls.Add(root);
            var header=new Panel{Dock=DockStyle.Fill};header.Controls.Add(LabelAt("WORLD-ZERO",new Point(0,0),22,FontStyle.Bold,Color.White));header.Controls.Add(LabelAt("UPDATER  /  1.0.3",new Point(2,43),9,FontStyle.Bold,dim));
            server=new VioletButton(false){Text="Сервер обновлений",Size=new Size(190,40),Anchor=AnchorStyles.Top|AnchorStyles.Right,Location=new Point(810,9)};server.Click+=delegate{EditServer();};header.Controls.Add(server);
            // Keeps the server button flush with the header's right edge when the window is
            // resized.
            header.Resize+=delegate{server.Left=header.Width-server.Width;};root.Controls.Add(header,0,0);
            var pathPanel=new Glass{Dock=DockStyle.Fill,Padding=new Padding(16),Margin=new Padding(0,0,0,16)};
            folder=new Label{Text=string.IsNullOrEmpty(settings.folder)?"Выбери отдельную папку World-Zero":settings.folder,AutoEllipsis=true,Location=new Point(18,35),Size=new Size(750,24),ForeColor=dim,Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right,BackColor=Color.Transparent};
            pathPanel.Controls.Add(LabelAt("ПАПКА СБОРКИ",new Point(18,12),9,FontStyle.Bold,Color.White));pathPanel.Controls.Add(folder);
            browse=new VioletButton(false){Text="Выбрать папку",Size=new Size(170,42),Location=new Point(810,17),Anchor=AnchorStyles.Top|AnchorStyles.Right};browse.Click+=delegate{ChooseFolder();};pathPanel.Controls.Add(browse);
            // Pins the browse button 186 px from the panel's right edge and shrinks the path label
            // to fit in front of it, never narrower than 100 px.
            pathPanel.Resize+=delegate{browse.Left=pathPanel.Width-186;folder.Width=Math.Max(100,browse.Left-36);};root.Controls.Add(pathPanel,0,1);
            var middle=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,RowCount=1,Margin=Padding.Empty,BackColor=BackColor};
            middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,49));middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,51));root.Controls.Add(middle,0,2);
            var left=new Glass{Dock=DockStyle.Fill,Margin=new Padding(0,0,12,0)};middle.Controls.Add(left,0,0);
            // Seven fixed rows hold the title, column captions, version numbers, badge, update
            // button, summary and checkbox; the eighth row takes whatever height remains and holds
            // the links.
            var info=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=8,BackColor=Color.Transparent};int[] rowHeights={35,32,58,38,56,42,52};foreach(int h in rowHeights)info.RowStyles.Add(new RowStyle(SizeType.Absolute,h));info.RowStyles.Add(new RowStyle(SizeType.Percent,100));left.Controls.Add(info);
            info.Controls.Add(Label("Проверка версии",16,FontStyle.Bold,Color.White),0,0);
            var labels=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,BackColor=Color.Transparent};labels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));labels.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));labels.Controls.Add(Label("Установлена",10,FontStyle.Regular,dim));labels.Controls.Add(Label("Последняя",10,FontStyle.Regular,dim));info.Controls.Add(labels,0,1);
            var versions=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,BackColor=Color.Transparent};versions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));versions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));installed=Label("—",23,FontStyle.Bold,pink);latest=Label("—",23,FontStyle.Bold,green);versions.Controls.Add(installed);versions.Controls.Add(latest);info.Controls.Add(versions,0,2);
            badge=Label("Сначала проверь файлы",10,FontStyle.Bold,dim);info.Controls.Add(badge,0,3);
            // Stays disabled until CheckPack produces a plan with at least one action.
            update=new VioletButton(true){Text="Обновить сборку",Dock=DockStyle.Fill,Enabled=false,Margin=new Padding(0,4,0,6)};update.Click+=async delegate{await UpdatePack();};info.Controls.Add(update,0,4);
            summary=Label("Скачиваются только изменённые файлы",9,FontStyle.Regular,dim);info.Controls.Add(summary,0,5);
            // Hidden until a check finds files to remove; CheckPack then shows it and ticks it by
            // default.
            remove=new CheckBox{Text="Убрать лишние JAR из mods\nс резервным копированием",Dock=DockStyle.Fill,ForeColor=dim,BackColor=Color.Transparent,Visible=false};info.Controls.Add(remove,0,6);
            // Uses the changelog URL from the current plan's manifest, falling back to a fixed
            // address when there is no plan or the URL is empty.
            var links=new FlowLayoutPanel{Dock=DockStyle.Fill,BackColor=Color.Transparent};var changes=new LinkLabel{Text="Список изменений",AutoSize=true,LinkColor=dim,ActiveLinkColor=green,Margin=new Padding(0,12,18,0)};changes.LinkClicked+=delegate{string u=plan!=null?plan.manifest.changelog_url:null;OpenUrl(string.IsNullOrEmpty(u)?"https://updates.modpack.example":u);};
            // Does nothing until a folder is chosen, and opens Explorer only if the chosen
            // directory actually exists.
            var backups=new LinkLabel{Text="Резервные копии",AutoSize=true,LinkColor=dim,Margin=new Padding(0,12,0,0)};backups.LinkClicked+=delegate{if(!string.IsNullOrEmpty(settings.folder)){string d=lastBackup??Path.Combine(settings.folder,".worldzero-updater","transactions");if(Directory.Exists(d))Process.Start("explorer.exe",d);}};links.Controls.Add(changes);links.Controls.Add(backups);info.Controls.Add(links,0,7);
            var right=new Glass{Dock=DockStyle.Fill,Margin=Padding.Empty};middle.Controls.Add(right,1,0);
            var history=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,BackColor=Color.Transparent};history.RowStyles.Add(new RowStyle(SizeType.Absolute,38));history.RowStyles.Add(new RowStyle(SizeType.Percent,100));history.RowStyles.Add(new RowStyle(SizeType.Absolute,36));history.RowStyles.Add(new RowStyle(SizeType.Absolute,25));right.Controls.Add(history);
            history.Controls.Add(Label("Ход обновления",15,FontStyle.Bold,Color.White));
            log=new TextBox{Dock=DockStyle.Fill,Multiline=true,ReadOnly=true,ScrollBars=ScrollBars.Vertical,BackColor=Color.FromArgb(14,18,28),ForeColor=Color.FromArgb(183,207,189),BorderStyle=BorderStyle.None,Font=new Font("Segoe UI",10),Margin=new Padding(0,4,0,14)};history.Controls.Add(log,0,1);
            var bottom=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2,BackColor=Color.Transparent};bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,54));
            // Maximum is 1000, so the bar moves in tenths of a percent while the label beside it
            // shows whole percents.
            progress=new VioletProgress{Dock=DockStyle.Fill,Maximum=1000,Margin=new Padding(0,7,12,9)};percent=Label("0%",11,FontStyle.Bold,pink);bottom.Controls.Add(progress);bottom.Controls.Add(percent);history.Controls.Add(bottom,0,2);
            status=Label("Ожидание проверки",9,FontStyle.Regular,dim);history.Controls.Add(status,0,3);
            // Right-to-left flow puts the first control added, the check button, at the far right,
            // with cancel to its left.
            var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,BackColor=BackColor,Padding=new Padding(0,14,0,0)};
            check=new VioletButton(false){Text="Проверить обновления",Width=230};check.Click+=async delegate{await CheckPack();};
            cancel=new VioletButton(false){Text="Отменить",Width=130,Enabled=false};cancel.Click+=delegate{if(cancellation!=null)cancellation.Cancel();};
            actions.Controls.Add(check);actions.Controls.Add(cancel);root.Controls.Add(actions,0,3);
            root.Controls.Add(Label("Миры и личные настройки сохраняются  ·  Обновляй сборку при закрытой игре",9,FontStyle.Regular,dim),0,4);
            Log("Выбери папку сборки и нажми «Проверить обновления».");Log("Minecraft по-прежнему запускается через TLauncher.");
            RefreshInstalled();
            // While an operation runs, closing is always refused. Before files are being replaced,
            // the close request also cancels the operation so the user can close once it stops.
            // During replacement, only a message is logged.
            FormClosing+=delegate(object sender,FormClosingEventArgs args){if(busy){args.Cancel=true;if(!applying&&cancellation!=null){cancellation.Cancel();Log("Отмена операции. Дождись завершения перед закрытием.");}else{Log("Сейчас заменяются файлы — дождись завершения.");}}};
        }

        private Label Label(string text,float size,FontStyle style,Color color){return new Label{Text=text,Dock=DockStyle.Fill,Font=new Font("Segoe UI",size,style),ForeColor=color,BackColor=Color.Transparent,TextAlign=ContentAlignment.MiddleLeft,AutoEllipsis=true};}
        private Label LabelAt(string text,Point p,float size,FontStyle style,Color color){return new Label{Text=text,Location=p,AutoSize=true,Font=new Font("Segoe UI",size,style),ForeColor=color,BackColor=Color.Transparent};}
        /// <summary>
        /// Does nothing once the form is disposed. BeginInvoke queues the call asynchronously and
        /// in order, so worker threads never block on the UI thread and their log lines keep their
        /// sequence.
        /// </summary>
        private void UI(Action a){if(IsDisposed)return;if(InvokeRequired)BeginInvoke(a);else a();}
        /// <summary>
        /// Safe to call from worker threads because it routes through UI; it appends a line and
        /// scrolls to the end.
        /// </summary>
        private void Log(string text){UI(delegate{log.AppendText(text+Environment.NewLine);log.SelectionStart=log.TextLength;log.ScrollToCaret();});}

        /// <summary>
        /// Serialises the whole Preferences object and writes it to settingsPath through
        /// Core.AtomicText.
        /// </summary>
        private void Save(){Core.AtomicText(settingsPath,Core.Json.Serialize(settings));}
        /// <summary>
        /// Shows the version recorded by Core.ReadState for the chosen folder; any error is logged
        /// and the label is left unchanged.
        /// </summary>
        private void RefreshInstalled(){try{if(!string.IsNullOrEmpty(settings.folder)&&Directory.Exists(settings.folder))installed.Text=Core.ReadState(settings.folder).version;}catch(Exception ex){Log(ex.Message);}}
        /// <summary>
        /// Turns user input into a validated absolute folder path, or throws with a message that
        /// ChooseFolder shows under the text box.
        /// </summary>
        internal static string ResolveFolder(string input)
        {
            string p=(input??string.Empty).Trim();
            // Removes one pair of surrounding double quotes, as left by copying a path, and trims
            // again.
            if(p.Length>=2&&p[0]=='"'&&p[p.Length-1]=='"') p=p.Substring(1,p.Length-2).Trim();
            p=Environment.ExpandEnvironmentVariables(p);
            if(String.IsNullOrWhiteSpace(p)) throw new Exception("Вставь путь до папки сборки");
            // On Windows, only UNC paths starting with two backslashes or drive paths such as C:\
            // or C:/ pass; rooted but drive-relative forms such as \Games or C:Games are rejected.
            if(!Path.IsPathRooted(p)||(Path.DirectorySeparatorChar=='\\'&&!p.StartsWith(@"\\")&&(p.Length<3||p[1]!=':'||(p[2]!='\\'&&p[2]!='/')))) throw new Exception("Укажи полный путь, например D:\\Games\\World-Zero");
            string full=Path.GetFullPath(p);
            if(!Directory.Exists(full)) throw new Exception("Папка не найдена. Проверь путь или сначала создай папку сборки.");
            // Compares with trailing separators removed, so D:\ becomes D: and matches its own
            // root, and the user profile matches whether or not it ends in a separator.
            if(String.Equals(full.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),Path.GetPathRoot(full).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)||String.Equals(full.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar),StringComparison.OrdinalIgnoreCase)) throw new Exception("Выбери отдельную папку World-Zero, а не корень диска или профиль пользователя");
            Core.NoLinks(full,full);
            // Trailing separators are removed from the result, so D:\Games\Pack\ is stored as
            // D:\Games\Pack.
            return full.TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);
        }
        private void ChooseFolder()
        {
            // Modal dialog combining a typed path with a folder browser; the folder is accepted
            // only if ResolveFolder succeeds.
            using(var d=new Form())
            {
                d.Text="Папка сборки World-Zero";d.ClientSize=new Size(700,220);d.StartPosition=FormStartPosition.CenterParent;d.FormBorderStyle=FormBorderStyle.FixedDialog;d.MaximizeBox=false;d.MinimizeBox=false;d.BackColor=BackColor;d.ForeColor=ForeColor;d.Font=Font;d.AutoScaleMode=AutoScaleMode.Dpi;
                var hint=new Label{Text="Вставь полный путь до папки сборки или выбери её через обзор",Left=20,Top=18,Width=660,Height=28};
                var input=new TextBox{Text=settings.folder??String.Empty,Left=20,Top=56,Width=540,BackColor=Color.FromArgb(25,28,43),ForeColor=Color.White};
                var browse=new VioletButton(false){Text="Обзор…",Left=570,Top=51,Width=110,Height=36};
                var error=new Label{Left=20,Top=98,Width=660,Height=50,ForeColor=Color.FromArgb(255,166,175)};
                var ok=new VioletButton(true){Text="Выбрать папку",Left=360,Top=163,Width=175,Height=40};
                var cancel=new VioletButton(false){Text="Отмена",Left=545,Top=163,Width=135,Height=40,DialogResult=DialogResult.Cancel};
                // Starts the browser at the typed path if it exists, otherwise at the saved
                // folder, and clears any earlier error once a folder is picked.
                browse.Click+=delegate{using(var dlg=new FolderBrowserDialog{Description="Папка игры World-Zero (с папками mods и config)",SelectedPath=Directory.Exists(input.Text)?input.Text:(settings.folder??String.Empty)}){if(dlg.ShowDialog(d)==DialogResult.OK){input.Text=dlg.SelectedPath;error.Text=String.Empty;}}};
                string selected=null;
                // The dialog closes only when ResolveFolder returns. On an exception the message
                // stays visible and focus returns to the input, so selected is set whenever the
                // result is OK.
                ok.Click+=delegate{try{selected=ResolveFolder(input.Text);d.DialogResult=DialogResult.OK;}catch(Exception ex){error.Text=ex.Message;input.Focus();}};
                d.Controls.AddRange(new Control[]{hint,input,browse,error,ok,cancel});d.AcceptButton=ok;d.CancelButton=cancel;d.Shown+=delegate{input.Focus();input.SelectAll();};
                if(d.ShowDialog(this)==DialogResult.OK)
                {
                    settings.folder=selected;folder.Text=settings.folder;Save();
                    // The old plan and versions describe the previous folder, so they are reset
                    // and the update must be checked again before it can be applied.
                    plan=null;update.Enabled=false;latest.Text="—";installed.Text="—";remove.Visible=false;remove.Checked=false;badge.Text="Сначала проверь файлы";badge.ForeColor=dim;summary.Text="Скачиваются только изменённые файлы";RefreshInstalled();
                }
            }
        }
        /// <summary>
        /// Edits the endpoint in a plain modal dialog. Core.Https is called before anything is
        /// assigned, so if it throws, the message is shown and the old endpoint, plan and settings
        /// file stay unchanged.
        /// </summary>
        private void EditServer()
        {
            using(var d=new Form())
            {
                d.Text="Сервер обновлений";d.Size=new Size(620,175);d.StartPosition=FormStartPosition.CenterParent;d.FormBorderStyle=FormBorderStyle.FixedDialog;d.MaximizeBox=false;d.MinimizeBox=false;
                var box=new TextBox{Text=settings.endpoint,Left=16,Top=20,Width=570};
                var ok=new Button{Text="Сохранить",Left=456,Top=65,Width=130,DialogResult=DialogResult.OK};
                d.Controls.Add(box);d.Controls.Add(ok);d.AcceptButton=ok;
                if(d.ShowDialog(this)==DialogResult.OK)
                {
                    try{ Core.Https(box.Text.Trim());settings.endpoint=box.Text.Trim();Save();plan=null;update.Enabled=false;latest.Text="—";}
                    catch(Exception ex){MessageBox.Show(this,ex.Message);}
                }
            }
        }
        /// <summary>
        /// Passes the URL through Core.Https before starting it; any exception, including from
        /// Process.Start, ends up in the log instead of a dialog.
        /// </summary>
        private void OpenUrl(string url){try{Core.Https(url);Process.Start(url);}catch(Exception ex){Log(ex.Message);}}
        /// <summary>
        /// Update becomes available again only when a plan with actions exists, so finishing a
        /// failed or cancelled run does not re-enable it without a fresh check.
        /// </summary>
        private void Busy(bool value){busy=value;check.Enabled=!value;browse.Enabled=!value;server.Enabled=!value;remove.Enabled=!value;cancel.Enabled=value;update.Enabled=!value&&plan?.actions.Count>0;}
        /// <summary>
        /// Checked again before every check and update because the saved folder may have been
        /// moved, replaced or edited outside ResolveFolder since it was chosen.
        /// </summary>
        private void ValidateFolder()
        {
            if(string.IsNullOrEmpty(settings.folder)||!Directory.Exists(settings.folder))throw new Exception("Сначала выбери папку сборки");
            string full=Path.GetFullPath(settings.folder);
            if(full==Path.GetPathRoot(full)||string.Equals(full,Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),StringComparison.OrdinalIgnoreCase))throw new Exception("Выбери отдельную папку World-Zero, а не корень диска или профиль пользователя");
            Core.NoLinks(full,full);
        }
        /// <summary>
        /// Looks for any process named java or javaw, case-insensitively, and disposes each Process
        /// object it inspects.
        /// </summary>
        private bool JavaRunning(){return Process.GetProcesses().Any(delegate(Process p){try{return p.ProcessName.Equals("java",StringComparison.OrdinalIgnoreCase)||p.ProcessName.Equals("javaw",StringComparison.OrdinalIgnoreCase);}finally{p.Dispose();}});}

        private async Task CheckPack()
        {
            try
            {
                // ValidateFolder runs before Busy, so an invalid folder fails straight into the
                // catch without locking the buttons. The old plan is dropped up front so a failed
                // check cannot leave a stale update enabled.
                ValidateFolder();Busy(true);cancellation=new CancellationTokenSource();plan=null;update.Enabled=false;
                // The folder and endpoint are copied to locals, so the worker uses the values from
                // the moment the check started.
                string root=settings.folder;
                string endpoint=settings.endpoint;
                plan=await Task.Run(delegate{
                    // Holding Core.Lock for the folder across both the fetch and Core.Inspect
                    // keeps the check from overlapping an Apply on the same folder.
                    using(Core.Lock(root))
                    {
                        Log("Соединение с сервером обновлений…");
                        var m=Core.Parse(Core.FetchManifest(endpoint,cancellation.Token),endpoint);
                        Log("Последняя версия: "+m.version);
                        return Core.Inspect(root,m,Log,cancellation.Token);
                    }
                });
                // Back on the UI thread after the await; update is enabled only when the plan has
                // at least one action.
                latest.Text=plan.manifest.version;UI(delegate{update.Enabled=plan.actions.Count>0;});
                // Priority order: pending downloads first, then pending removals, then the case
                // where the folder is already current, and otherwise a plan whose files are
                // complete but still need applying.
                if(plan.downloads>0)summary.Text="Скачиваются новые или изменённые файлы  ·  сохраняется "+Core.Human(plan.reused)+" уже готовых";
                else if(plan.removals>0)summary.Text="Файлы уже полные  ·  осталось убрать лишние моды";
                else if(plan.state==InstallState.Current)summary.Text="Локальная папка совпадает с сервером  ·  все файлы проверены по SHA-256";
                else summary.Text="Файлы уже полные  ·  готовы к применению";
                // The button shows the total download size when something must be downloaded, and
                // a plain apply label otherwise.
                update.Text=plan.downloads>0?"Обновить · "+Core.Human(plan.downloadSize):"Применить обновление";
                remove.Visible=plan.removals>0;remove.Checked=plan.removals>0;
                bool current=plan.state==InstallState.Current;badge.Text=current?"Сборка актуальна":"Доступно обновление";badge.ForeColor=current?green:pink;
                status.Text=current?"Можно запускать игру через TLauncher":"Готово. Закрой игру и нажми «Обновить сборку».";
                Log("Проверка завершена. "+(current?"Изменений нет.":"Доступны изменения."));
            }
            catch(Exception ex){status.Text="Проверка не выполнена";Log(ex.Message);}
            finally{cancellation=null;Busy(false);}
        }
        private async Task UpdatePack()
        {
            // Does nothing without a plan; the button should already be disabled in that case, but
            // a null plan would break the snapshot below.
            if(plan==null)return;
            try
            {
                // Refuses while an earlier apply is still marked as running or while any java or
                // javaw process exists, because running game files may be locked or in use.
                ValidateFolder();if(applying||JavaRunning()){Log("Закрой Minecraft и лаунчер перед обновлением.");return;}
                if(MessageBox.Show(this,"Обновление подменит файлы сборки. Миры и личные настройки будут сохранены. Продолжить?","Подтвердите обновление",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK)return;
                Busy(true);cancellation=new CancellationTokenSource();progress.Value=0;status.Text="Подготовка обновления и создание предварительного резерва…";
                // Snapshots the plan, the folder and the checkbox, so later changes on the UI
                // thread cannot alter what the worker applies.
                Plan current=plan;string root=settings.folder;bool extras=remove.Checked;
                string backup=await Task.Run(delegate{
                    using(Core.Lock(root))
                    {
                        // Recover runs inside the same lock before Apply, so leftovers from an
                        // interrupted earlier run are handled before new changes start.
                        Core.Recover(root,Log);
                        // The log callback switches to the non-cancellable phase when a message
                        // starts with the applying prefix. The progress callback skips repaints
                        // closer than 100 ms apart unless done equals total. For example, 1 of 4
                        // bytes gives a bar value of 250 and the label 25%; a total of 0 shows 0.
                        return Core.Apply(root,current,extras,delegate(string text){if(text.StartsWith("Применяю")){applying=true;UI(delegate{cancel.Enabled=false;status.Text="Применяю обновление…";});}Log(text);},delegate(long done,long total){long now=Stopwatch.GetTimestamp()/(Stopwatch.Frequency/1000);if(done<total&&now-lastProgress<100)return;lastProgress=now;UI(delegate{progress.Value=total==0?0:(int)Math.Min(1000,done*1000.0/total);percent.Text=(total==0?0:done*100.0/total).ToString("0")+"%";});},cancellation.Token,Core.Download);
                    }
                });
                // After success the plan is consumed: installed takes the checked version, and a
                // new check is needed before another update.
                lastBackup=backup;progress.Value=1000;percent.Text="100%";status.Text="Сборка успешно обновлена";Log("Готово. Резервной копией можно пользоваться при откате.");installed.Text=latest.Text;plan=null;update.Enabled=false;
                MessageBox.Show(this,"Сборка успешно обновлена.","Обновление завершено",MessageBoxButtons.OK,MessageBoxIcon.Information);
            }
            catch(Exception ex)
            {
                // The status distinguishes a cancelled run from other failures by the token state,
                // while the warning dialog appears only for OperationCanceledException.
                status.Text=cancellation!=null&&cancellation.IsCancellationRequested?"Операция отменена":"Обновление не выполнено";Log(ex.Message);
                if(ex is OperationCanceledException)MessageBox.Show(this,"Проверка или обновление остановлены. Поврежденная установка не переключалась.","Операция отменена",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            }
            finally{applying=false;cancellation=null;Busy(false);}
        }
    }
}
