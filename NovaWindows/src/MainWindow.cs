/*
 * Runs a desktop download manager whose job list and preferences are loaded from and saved to
 * queue.json and preferences.json, shown in a grid that a 500 ms timer redraws. Pump checks the
 * license and then starts the oldest queued jobs, up to the "Simultaneous" limit. Each job runs in
 * RunAsync, which feeds progress back into the job object and, once it ends, frees its slot and
 * calls Pump again, so the queue keeps draining. MEGA folder links wait in their own queue and are
 * opened in picker dialogs one at a time. Closing is done in two passes: the first pass pauses
 * work and waits for it, and the second really closes the form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Nova;

namespace NovaWindows;

public sealed class MainWindow:Form {
    readonly NovaLicense license=new();
    /// <summary>
    /// Set while Pump awaits the license check, so overlapping Pump calls return at once instead of
    /// starting the same jobs twice.
    /// </summary>
    bool checkingLicense;

    readonly Preferences preferences=Storage.Read<Preferences>("preferences.json") ?? new();
    readonly List<DownloadJob> jobs=Storage.Read<List<DownloadJob>>("queue.json") ?? [];
    /// <summary>
    /// A job has a running worker exactly while its Id is a key here, and workers.Count is the
    /// number of slots in use.
    /// </summary>
    readonly Dictionary<Guid,CancellationTokenSource> workers=[];
    /// <summary>
    /// Holds the task for each running job, so OnClosing can wait for all of them to finish.
    /// </summary>
    readonly Dictionary<Guid,Task> tasks=[];

    readonly DataGridView grid=Theme.Grid();
    readonly TextBox urls=new() {Multiline=true,ScrollBars=ScrollBars.Vertical,Dock=DockStyle.Fill,PlaceholderText="Paste video URLs or a MEGA folder link, one per line…",BackColor=Theme.Panel,ForeColor=Color.White,BorderStyle=BorderStyle.FixedSingle};
    readonly ComboBox quality=new() {DropDownStyle=ComboBoxStyle.DropDownList,Width=150};
    readonly ComboBox browser=new() {DropDownStyle=ComboBoxStyle.DropDownList,Width=95};
    readonly TextBox search=new() {Width=150,PlaceholderText="Search downloads"};
    readonly ComboBox filter=new() {DropDownStyle=ComboBoxStyle.DropDownList,Width=120};
    readonly NumericUpDown concurrent=new() {Minimum=1,Maximum=50,Width=50};
    readonly CheckBox notifications=new() {Text="Notify when done",AutoSize=true};
    readonly Label destination=Theme.Label("",10,false),summary=Theme.Label("Ready",10,false),notice=Theme.Label("",10,false);
    readonly ToolTip destinationTip=new();
    readonly NotifyIcon tray=new();
    readonly System.Windows.Forms.Timer timer=new() {Interval=500};
    /// <summary>
    /// closing blocks new work once shutdown begins, and finishedClosing lets the second Close call
    /// go through.
    /// </summary>
    bool closing;
    bool finishedClosing;
    bool browsing;
    readonly Queue<string> folderLinks=new();
    /// <summary>
    /// The file or folder of the latest completion balloon, opened when the balloon is clicked.
    /// </summary>
    string? notificationFile;

    public MainWindow() {
        Text="Nova Downloader";
        ClientSize=new(1180,790);
        MinimumSize=new(1050,680);
        StartPosition=FormStartPosition.CenterScreen;
        BackColor=Theme.Background;
        ForeColor=Color.White;
        Font=new("Segoe UI",10);
        Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath)??SystemIcons.Application;

        // No worker survives a restart, so restored jobs that were active are marked Paused rather
        // than shown as running, and the user resumes them.
        foreach(var job in jobs) if(job.State is "Downloading" or "Queued") {
            job.State="Paused";job.Speed="—";job.Eta="—";job.Detail="Ready to resume";
        }

        // The eight rows hold the header, URL box, link controls, filter bar, grid, action
        // buttons, destination row and notice, and only the grid row stretches.
        var page=new TableLayoutPanel {Dock=DockStyle.Fill,ColumnCount=1,RowCount=8,Padding=new(24)};
        Controls.Add(page);
        page.RowStyles.Add(new(SizeType.Absolute,75));
        page.RowStyles.Add(new(SizeType.Absolute,85));
        page.RowStyles.Add(new(SizeType.Absolute,53));
        page.RowStyles.Add(new(SizeType.Absolute,46));
        page.RowStyles.Add(new(SizeType.Percent,100));
        page.RowStyles.Add(new(SizeType.Absolute,47));
        page.RowStyles.Add(new(SizeType.Absolute,54));
        page.RowStyles.Add(new(SizeType.Absolute,32));

        var top=Theme.Row();
        top.Controls.Add(Theme.Label("nova  ↓",30,true));
        top.Controls.Add(Theme.Label("Your links. Your library.",21,true));
        // Pump runs after the prompt so that queued jobs start once a license is in place.
        top.Controls.Add(Theme.Button("License",async()=>{await license.Prompt(this);Pump();}));
        top.Controls.Add(Theme.Button("Deactivate PC",async()=>{
            if(MessageBox.Show(this,"Deactivate this PC?","Nova license",MessageBoxButtons.YesNo)!=DialogResult.Yes) return;
            try {await license.Deactivate();notice.Text=license.Message;} catch(Exception exception) {notice.Text=exception.Message;}
        }));
        page.Controls.Add(top,0,0);
        page.Controls.Add(urls,0,1);

        quality.Items.AddRange(["Best available","1080p","720p","Audio • MP3"]);quality.SelectedIndex=0;
        browser.Items.AddRange(["None","Chrome","Edge","Firefox","Brave"]);browser.SelectedIndex=0;
        var links=Theme.Row();
        links.Controls.Add(Theme.Button("Paste",()=>{
            // A newline is inserted only when the box already holds text, so that each pasted
            // block starts on its own line.
            if(Clipboard.ContainsText()) urls.AppendText((urls.Text.Length>0?Environment.NewLine:"")+Clipboard.GetText());
        }));
        links.Controls.Add(quality);
        links.Controls.Add(Theme.Label("Signed-in browser",10,false));
        links.Controls.Add(browser);
        links.Controls.Add(Theme.Button("Download / Fetch folder",AddLinks,true));
        links.Controls.Add(Theme.Label("YouTube · Instagram · TikTok · Facebook · MEGA",9,false));
        page.Controls.Add(links,0,2);

        filter.Items.AddRange(["All downloads","Downloading","Queued","Paused","Completed","Failed"]);filter.SelectedIndex=0;
        filter.SelectedIndexChanged+=(_,_)=>RefreshGrid();
        search.TextChanged+=(_,_)=>RefreshGrid();
        var library=Theme.Row();
        library.Controls.Add(filter);library.Controls.Add(search);library.Controls.Add(summary);
        page.Controls.Add(library,0,3);

        // The order of these columns must match the values array in RefreshGrid, where index 7 is
        // the Details column.
        foreach(var(key,title,width) in new[] {("name","Video / file",30),("platform","Platform",10),("state","Status",10),("progress","Progress",9),("speed","Speed",10),("eta","ETA",8),("size","Size",8),("detail","Details",20)}) {
            var column=grid.Columns.Add(key,title);grid.Columns[column].FillWeight=width;
        }
        grid.CellDoubleClick+=(_,e)=>{if(e.RowIndex>=0&&grid.Rows[e.RowIndex].Tag is Guid id)Reveal(jobs.First(n=>n.Id==id));};
        page.Controls.Add(grid,0,4);

        var actions=Theme.Row();
        actions.Controls.Add(Theme.Button("Pause",()=>{foreach(var job in Selected())Pause(job);}));
        actions.Controls.Add(Theme.Button("Resume / Retry",()=>{foreach(var job in Selected())Resume(job);Pump();}));
        actions.Controls.Add(Theme.Button("Show in folder",()=>{foreach(var job in Selected().Take(1))Reveal(job);}));
        // Remove refreshes the grid and clears its rows, so the selection is copied to an array
        // before any job is removed.
        actions.Controls.Add(Theme.Button("Remove",()=>{foreach(var job in Selected().ToArray())Remove(job);}));
        actions.Controls.Add(Theme.Button("Pause all",()=>{foreach(var job in jobs.Where(j=>j.State is "Queued" or "Downloading").ToArray())Pause(job);}));
        // Resume only sets jobs back to Queued, so Pump is called once after the loop to start
        // them.
        actions.Controls.Add(Theme.Button("Resume all",()=>{foreach(var job in jobs.Where(j=>j.State is "Paused" or "Failed").ToArray())Resume(job);Pump();}));
        actions.Controls.Add(Theme.Button("Clear completed",()=>{jobs.RemoveAll(j=>j.State=="Completed");Save();RefreshGrid();}));
        actions.Controls.Add(Theme.Button("Clear all",()=>{
            if(MessageBox.Show(this,"Stop all downloads and clear the queue? Saved videos and partial files remain on disk.","Clear all",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)==DialogResult.Yes) foreach(var job in jobs.ToArray())Remove(job);
        }));
        page.Controls.Add(actions,0,5);

        destination.AutoSize=false;destination.Width=330;destination.Height=35;destination.AutoEllipsis=true;
        SetDestination();
        // Setting a NumericUpDown value outside its range throws, so a stored value is clamped to
        // 1–50 first.
        concurrent.Value=Math.Clamp(preferences.Concurrent,concurrent.Minimum,concurrent.Maximum);
        // Raising the limit fills the new slots at once. Lowering it stops no running job, and
        // only keeps Pump from starting new ones.
        concurrent.ValueChanged+=(_,_)=>{preferences.Concurrent=(int)concurrent.Value;Save();Pump();};
        notifications.Checked=preferences.Notifications;
        notifications.CheckedChanged+=(_,_)=>{preferences.Notifications=notifications.Checked;Save();};
        var destinationRow=Theme.Row();
        destinationRow.Controls.Add(destination);
        destinationRow.Controls.Add(Theme.Button("Change folder…",ChooseFolder));
        destinationRow.Controls.Add(notifications);
        destinationRow.Controls.Add(Theme.Label("Simultaneous",10,false));
        destinationRow.Controls.Add(concurrent);
        page.Controls.Add(destinationRow,0,6);

        notice.ForeColor=Theme.Mint;notice.AutoSize=false;notice.Dock=DockStyle.Fill;
        page.Controls.Add(notice,0,7);

        tray.Icon=Icon;tray.Text="Nova Downloader";tray.Visible=true;
        var trayMenu=new ContextMenuStrip();
        trayMenu.Items.Add("Open Nova",null,(_,_)=>{Show();WindowState=FormWindowState.Normal;Activate();});
        trayMenu.Items.Add("Exit",null,(_,_)=>Close());
        tray.ContextMenuStrip=trayMenu;
        tray.DoubleClick+=(_,_)=>{Show();WindowState=FormWindowState.Normal;Activate();};
        tray.BalloonTipClicked+=(_,_)=>{if(notificationFile!=null)OpenPath(notificationFile);};

        Shown+=async(_,_)=>{await license.Prompt(this);Pump();};
        // Progress reports only change the job objects, and this tick is what shows them in the
        // grid.
        timer.Tick+=(_,_)=>RefreshGrid();timer.Start();
        FormClosing+=OnClosing;
        KeyPreview=true;
        // SuppressKeyPress stops the multiline box from also adding a newline when Ctrl+Enter
        // submits the links.
        KeyDown+=(_,e)=>{if(e.Control&&e.KeyCode==Keys.Enter){e.SuppressKeyPress=true;AddLinks();}};
        RefreshGrid();
    }

    void SetDestination() {
        destination.Text="Save to: "+preferences.Folder;
        destinationTip.SetToolTip(destination,preferences.Folder);
    }

    public void ChooseFolder() => ChooseFolder(this);

    /// <summary>
    /// Takes an owner so the MEGA picker can open this dialog over itself, and a change here also
    /// updates the folder shown in the main window.
    /// </summary>
    public void ChooseFolder(IWin32Window owner) {
        using var dialog=new FolderBrowserDialog {Description="Choose where new downloads will be saved",SelectedPath=preferences.Folder,ShowNewFolderButton=true};
        if(dialog.ShowDialog(owner)==DialogResult.OK) {
            preferences.Folder=dialog.SelectedPath;
            SetDestination();
            Save();
        }
    }

    /// <summary>
    /// Both files are written together, and a write failure is reported in the notice line instead
    /// of being thrown.
    /// </summary>
    void Save() {
        try {
            Storage.Write("queue.json",jobs);
            Storage.Write("preferences.json",preferences);
        } catch(Exception exception) {
            notice.Text="Could not save history: "+exception.Message;
        }
    }

    /// <summary>
    /// Maps each selected row's Guid tag back to its job, and drops rows whose job is no longer in
    /// the list.
    /// </summary>
    IEnumerable<DownloadJob> Selected() => grid.SelectedRows.Cast<DataGridViewRow>().Select(r=>r.Tag).OfType<Guid>().Select(id=>jobs.FirstOrDefault(j=>j.Id==id)).OfType<DownloadJob>();

    /// <summary>
    /// Rebuilds the rows only when the filtered, newest-first order of job Ids has changed, and
    /// otherwise updates only the cells whose value differs, so that rows are not rebuilt on every
    /// timer tick.
    /// </summary>
    void RefreshGrid() {
        if(IsDisposed) return;
        var selected=grid.SelectedRows.Cast<DataGridViewRow>().Select(r=>r.Tag).OfType<Guid>().ToHashSet();
        // The filter entries other than "All downloads" match the state strings exactly, and the
        // search matches name or platform ignoring case.
        var visible=jobs.Where(j=>(filter.Text=="All downloads"||j.State==filter.Text)&&(search.Text.Length==0||j.Name.Contains(search.Text,StringComparison.OrdinalIgnoreCase)||j.Platform.Contains(search.Text,StringComparison.OrdinalIgnoreCase))).OrderByDescending(j=>j.Created).ToList();
        if(!grid.Rows.Cast<DataGridViewRow>().Select(r=>(Guid)r.Tag!).ToArray().SequenceEqual(visible.Select(j=>j.Id))) {
            grid.Rows.Clear();
            foreach(var job in visible) {
                var row=grid.Rows.Add();
                grid.Rows[row].Tag=job.Id;
            }
            // Clearing here drops the selection the grid gives a new first row, and the loop below
            // restores the rows saved in selected.
            grid.ClearSelection();
        }
        for(int i=0;i<visible.Count;i++) {
            var job=visible[i];var row=grid.Rows[i];
            // Percent is shown with one decimal place, so 42.37 becomes "42.4%".
            object?[] values=[job.Name,job.Platform,job.State,$"{job.Percent:0.0}%",job.Speed,job.Eta,job.Size,job.Detail];
            for(int j=0;j<values.Length;j++) if(!Equals(row.Cells[j].Value,values[j])) row.Cells[j].Value=values[j];
            row.Cells[7].ToolTipText=job.Detail;
            row.Selected=selected.Contains(job.Id);
        }
        summary.Text=$"{jobs.Count(j=>j.State=="Downloading")} active  ·  {jobs.Count(j=>j.State=="Queued")} queued  ·  {jobs.Count(j=>j.State=="Completed")} completed";
    }

    /// <summary>
    /// Links that the MEGA check recognizes as folders go into folderLinks without duplicates.
    /// Every other link becomes a job named after its host, unless a job with that exact URL is
    /// still queued, downloading or paused. For three lines holding one folder link, one duplicate
    /// and one new video, the notice reads "Added 1 downloads".
    /// </summary>
    void AddLinks() {
        var parsed=Formats.Urls(urls.Text);
        if(parsed.Count==0) {notice.Text="Paste a complete http:// or https:// link.";return;}
        int count=0;
        foreach(var url in parsed) {
            if(MegaFolderLink.Recognizes(url)) {
                if(!folderLinks.Contains(url)) folderLinks.Enqueue(url);
                continue;
            }
            // Jobs that are Completed or Failed don't block a link, so adding it again creates a
            // new job.
            if(jobs.Any(j=>j.Url==url&&j.State is "Queued" or "Downloading" or "Paused"))continue;
            jobs.Add(new() {Url=url,Name=new Uri(url).Host,SaveFolder=preferences.Folder,Quality=quality.Text,Browser=browser.Text});count++;
        }
        urls.Clear();notice.Text=$"Added {count} downloads";
        Save();RefreshGrid();Pump();BrowseNext();
    }

    /// <summary>
    /// The browsing flag keeps only one loop running, and folder links queued while a picker is
    /// open are handled by that same loop.
    /// </summary>
    async void BrowseNext() {
        if(browsing || closing) return;
        browsing=true;
        try {
            while(folderLinks.TryDequeue(out var shareLink) && !closing) {
                // The picker reads the folder through a delegate and can change it through
                // ChooseFolder, so jobs added after it closes use the folder chosen in the dialog.
                using var picker=new MegaPicker(shareLink,() => preferences.Folder,owner => ChooseFolder(owner));
                if(picker.ShowDialog(this)==DialogResult.OK && picker.Listing is not null) {
                    var listing=picker.Listing;
                    int added=0;
                    foreach(var node in picker.Selection) {
                        var file=new MegaFile(listing.ShareHandle,node.Id,node.Key,node.Name,node.Size);
                        // Skips a file whose identity matches one that is still queued,
                        // downloading or paused.
                        if(jobs.Any(j=>j.Mega?.Identity==file.Identity && j.State is "Queued" or "Downloading" or "Paused")) continue;
                        jobs.Add(new() {Url=$"{listing.SourceUrl}/file/{node.Id}",Name=node.Name,SaveFolder=preferences.Folder,Quality="Original file",Mega=file,Size=Formats.Bytes(node.Size)});
                        added++;
                    }
                    notice.Text=$"Added {added} selected MEGA files";
                    Save();RefreshGrid();Pump();
                }
                // Lets pending UI messages run before the next picker dialog opens.
                await Task.Yield();
            }
        } finally {
            browsing=false;
        }
    }

    async void Pump() {
        if(closing || checkingLicense) return;
        // Nothing to start means no license check is made at all.
        if(!jobs.Any(j=>j.State=="Queued" && !workers.ContainsKey(j.Id))) return;
        checkingLicense=true;
        bool ready;
        try { ready=await license.Ensure(); } finally { checkingLicense=false; }
        if(!ready) {
            notice.Text=license.Message;
            return;
        }
        // Closing may have begun while the license check was being awaited.
        if(closing) return;
        foreach(var job in jobs.Where(j=>j.State=="Queued" && !workers.ContainsKey(j.Id)).OrderBy(j=>j.Created).ToArray()) {
            // With a limit of 3, two running jobs and five queued, only the oldest queued job
            // starts here.
            if(workers.Count>=preferences.Concurrent) break;
            // The worker is registered before RunAsync is called, so the next Pump call already
            // counts this slot as used.
            var cts=new CancellationTokenSource();workers[job.Id]=cts;
            job.State="Downloading";job.Detail="Connecting…";
            tasks[job.Id]=RunAsync(job,cts);
        }
        RefreshGrid();
    }

    async Task RunAsync(DownloadJob job,CancellationTokenSource cts) {
        // Yielding first hands the task back to Pump before any work starts, so tasks[job.Id] is
        // set before the finally block can remove it.
        await Task.Yield();
        // The Progress callback posts to the UI thread. Reports that arrive after the job has left
        // the Downloading state are ignored, so a paused job keeps its Paused text.
        IProgress<TransferUpdate> progress=new Progress<TransferUpdate>(p=>{
            if(job.State!="Downloading") return;
            if(p.Percent is {} percent) job.Percent=percent;
            if(p.Speed is not null) job.Speed=p.Speed;
            if(p.Eta is not null) job.Eta=p.Eta;
            if(p.Size is not null) job.Size=p.Size;
            if(p.Detail is not null) job.Detail=p.Detail;
            if(p.Name is not null) job.Name=p.Name;
            if(p.FilePath is not null) job.FilePath=p.FilePath;
        });
        try {
            // The license is checked again for each job, and a failed check is caught below and
            // marks the job as Failed with the license message.
            if(!await license.Ensure()) throw new Exception(license.Message);
            var path=await VideoEngine.DownloadAsync(job,Path.Combine(AppContext.BaseDirectory,"Tools"),progress,cts.Token);
            // If the job was paused or cancelled while downloading, it keeps the state that Pause
            // gave it.
            if(cts.IsCancellationRequested || job.State!="Downloading") return;
            job.FilePath=path;job.State="Completed";job.Percent=100;job.Detail="Saved to your PC";
            // Removed jobs get no balloon, and a null path makes the balloon open the save folder
            // instead.
            if(preferences.Notifications && !closing && jobs.Contains(job)) {
                notificationFile=path ?? job.SaveFolder;
                tray.ShowBalloonTip(5000,"Download complete",job.Name.Length>240?job.Name[..240]:job.Name,ToolTipIcon.Info);
            }
        } catch(OperationCanceledException) when(cts.IsCancellationRequested) {
            if(job.State=="Downloading") job.State="Paused";
        } catch(Exception exception) {
            if(job.State=="Downloading") {job.State="Failed";job.Detail=exception.Message;}
        } finally {
            job.Speed="—";job.Eta="—";
            workers.Remove(job.Id);tasks.Remove(job.Id);cts.Dispose();
            Save();RefreshGrid();Pump();
        }
    }

    /// <summary>
    /// The job is marked Paused before its token is cancelled, so RunAsync's return and catch paths
    /// leave this state and detail in place.
    /// </summary>
    void Pause(DownloadJob j) {
        if(j.State is not ("Queued" or "Downloading")) return;
        j.State="Paused";j.Detail="Paused • partial file kept for resume";j.Speed="—";j.Eta="—";
        if(workers.TryGetValue(j.Id,out var cts)) cts.Cancel();
        Save();RefreshGrid();
    }

    /// <summary>
    /// Only moves the job back to Queued. Callers call Pump to start it, and the timer updates the
    /// grid.
    /// </summary>
    void Resume(DownloadJob j) {
        if(j.State is "Paused" or "Failed") {
            j.State="Queued";j.Detail="Waiting for a slot";
        }
        Save();
    }

    /// <summary>
    /// Cancelling ends the worker, whose finally block still releases the slot, while the job
    /// itself leaves the list at once.
    /// </summary>
    void Remove(DownloadJob j) {
        if(workers.TryGetValue(j.Id,out var cts))cts.Cancel();
        jobs.Remove(j);Save();RefreshGrid();
    }

    /// <summary>
    /// A file opens in Explorer with that file selected, and a folder opens through the shell. If
    /// the path doesn't exist, nothing happens.
    /// </summary>
    static void OpenPath(string path) {
        if(File.Exists(path)) Process.Start(new ProcessStartInfo("explorer.exe") {UseShellExecute=true,ArgumentList={ "/select,",path }});
        else if(Directory.Exists(path))Process.Start(new ProcessStartInfo {FileName=path,UseShellExecute=true});
    }

    void Reveal(DownloadJob j) => OpenPath(j.FilePath??j.SaveFolder);

    /// <summary>
    /// The first close request is cancelled, and every queued or downloading job is paused. Once
    /// all running tasks have ended, the queue is saved, the tray icon is removed and Close is
    /// called again, and finishedClosing lets that call through. Close requests made during the
    /// wait return early because closing is already set.
    /// </summary>
    async void OnClosing(object? sender,FormClosingEventArgs e) {
        if(finishedClosing) return;
        e.Cancel=true;
        if(closing) return;
        closing=true;Enabled=false;timer.Stop();
        foreach(var j in jobs.Where(j=>j.State is "Downloading" or "Queued").ToArray())Pause(j);
        // The values are copied first because each task removes its own entry from tasks as it
        // finishes.
        await Task.WhenAll(tasks.Values.ToArray());
        Save();tray.Visible=false;tray.Dispose();
        // Mono ignores Close on a disabled form.
        finishedClosing=true;Enabled=true;Close();
    }
}
