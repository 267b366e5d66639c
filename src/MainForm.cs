/*
 * Borderless window for choosing a conversion patch, picking its input files and saving the
 * result. A ShadowForm created on first show is repositioned on every move, resize and visibility
 * change, and the rounded region is rebuilt on each resize. Loading a patch replaces recipes with
 * a single recipe, stores patchPath and calls Populate. Populate builds a label, path box and
 * browse button for each source and fills paths in source order. ConvertClick reads paths in that
 * same order, runs Engine.Convert, asks for a save location, and passes the inputs plus the patch
 * path to Engine.Save.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Collections.Generic;

/// <summary>利用者が触る唯一の画面</summary>
public sealed class MainForm : Form
{
    private ShadowForm shadow;
    [DllImport("user32.dll")] private static extern bool ReleaseCapture();
    [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);
    /// <summary>
    /// The shadow exists only from first show onward; the other handlers check for null because
    /// they can run before that.
    /// </summary>
    protected override void OnShown(EventArgs e) { base.OnShown(e); shadow = new ShadowForm(); shadow.Follow(this); }
    protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); if (shadow != null) shadow.Follow(this); }
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); if (shadow != null) shadow.Follow(this); }
    /// <summary>
    /// Disposed and set to null before base handling, so the null checks in the other handlers skip
    /// it afterwards.
    /// </summary>
    protected override void OnFormClosed(FormClosedEventArgs e) { if (shadow != null) { shadow.Dispose(); shadow = null; } base.OnFormClosed(e); }
    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Too small for the 20-pixel corner arcs, so the previous region is kept.
        if (Width < 24 || Height < 24) return;
        // Four arcs round the corners. The old region is disposed only after the new one has been
        // assigned.
        using (var p = new GraphicsPath()) { int r = 20; p.AddArc(0,0,r,r,180,90); p.AddArc(Width-r,0,r,r,270,90); p.AddArc(Width-r,Height-r,r,r,0,90); p.AddArc(0,Height-r,r,r,90,90); p.CloseFigure(); var old = Region; Region = new Region(p); if(old!=null)old.Dispose(); }
        if (shadow != null) shadow.Follow(this);
    }
    /// <summary>
    /// A left-button press releases mouse capture and sends message 0xA1 with 2 to the form's own
    /// handle, so the system drags the borderless window.
    /// </summary>
    private void DragTitle(object sender,MouseEventArgs e){ if(e.Button==MouseButtons.Left){ReleaseCapture();SendMessage(Handle,0xA1,new IntPtr(2),IntPtr.Zero);} }
    /// <summary>
    /// Starts empty; after a successful patch load it holds exactly one recipe, which matches the
    /// single item in games.
    /// </summary>
    private Recipe[] recipes=new Recipe[0];
    private readonly ComboBox games=new ComboBox();
    private readonly Panel fields=new Panel();
    private readonly Label status=new Label();
    private readonly Button convert=new Button();
    private readonly List<TextBox> paths=new List<TextBox>();
    /// <summary>
    /// Set only after a successful load; appended to the input list passed to Engine.Save.
    /// </summary>
    private string patchPath;
    public MainForm()
    {
        // The icon is cloned so that the stream-loaded copy can be disposed with its stream. Text
        // is set afterwards and reused by the title label.
        using (var s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("app-icon.ico")) using (var icon=new Icon(s)) Icon=(Icon)icon.Clone(); Text="FDStoMMC5 Converter";
        ClientSize=new Size(480,154);Font=new Font("Yu Gothic UI",9f);AutoScaleMode=AutoScaleMode.Dpi;FormBorderStyle=FormBorderStyle.None;MaximizeBox=false;StartPosition=FormStartPosition.CenterScreen;
        // Both the title panel and its label start a window drag; the minimize and close buttons
        // stand in for the missing system caption.
        var title=new Panel{Left=0,Top=0,Width=480,Height=32,BackColor=Color.FromArgb(12,43,83),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right}; var tl=new Label{Text=Text,ForeColor=Color.White,BackColor=title.BackColor,Left=10,Top=0,Width=390,Height=32,TextAlign=ContentAlignment.MiddleLeft};tl.MouseDown+=DragTitle;title.MouseDown+=DragTitle;title.Controls.Add(tl);var mn=new Button{Text="−",AccessibleName="最小化",Left=402,Top=0,Width=38,Height=32,FlatStyle=FlatStyle.Flat,ForeColor=Color.White,BackColor=title.BackColor};mn.FlatAppearance.BorderSize=0;mn.Click+=(s,e)=>WindowState=FormWindowState.Minimized;title.Controls.Add(mn);var cl=new Button{Text="×",AccessibleName="閉じる",Left=442,Top=0,Width=38,Height=32,FlatStyle=FlatStyle.Flat,ForeColor=Color.White,BackColor=title.BackColor};cl.FlatAppearance.BorderSize=0;cl.FlatAppearance.MouseOverBackColor=Color.FromArgb(180,35,45);cl.Click+=(s,e)=>Close();title.Controls.Add(cl);Controls.Add(title);
        games.SetBounds(144,44,324,28);games.DropDownStyle=ComboBoxStyle.DropDownList;games.Enabled=false;Controls.Add(games);
        // State changes only after Engine.LoadPatch succeeds; on failure a message box shows the
        // error and the previous recipe stays in place.
        var pick=new Button{Text="パッチを選択…",Left=12,Top=42,Width=122,Height=29};pick.Click+=(s,e)=>{using(var d=new OpenFileDialog{Title="ゲーム別パッチを選択",Filter="FDS変換パッチ|*.fdspatch",CheckFileExists=true}){if(d.ShowDialog(this)==DialogResult.OK)try{var r=Engine.LoadPatch(d.FileName);patchPath=d.FileName;recipes=new[]{r};games.Items.Clear();games.Items.Add(r.title);games.SelectedIndex=0;Populate();convert.Enabled=true;status.Text="FDSとBIOSを選択してください。";}catch(Exception x){MessageBox.Show(this,x.Message,"パッチエラー");}}};Controls.Add(pick);
        fields.SetBounds(12,80,456,0);Controls.Add(fields);
        convert.Text="パッチ適用・NES保存";convert.SetBounds(286,80,182,30);convert.Click+=ConvertClick;Controls.Add(convert);
        // Convert stays disabled until a patch has been loaded.
        status.SetBounds(12,117,456,30);status.AutoEllipsis=true;status.Text="ROM・BIOSは付属しません。対応する版の詳細はREADME.txtをご覧ください。";Controls.Add(status);convert.Enabled=false;status.Text="パッチファイルを選択してください。";
    }
    private void Populate()
    {
        // Each source row is 58 pixels high, and the controls below move to follow. For 2 sources,
        // fields ends at 196, convert spans 200-230, status spans 236-266, and the client height
        // becomes 276.
        fields.Controls.Clear();paths.Clear();var r=recipes[games.SelectedIndex];fields.Height=r.sources.Length*58;convert.Top=fields.Bottom+4;status.Top=convert.Bottom+6;ClientSize=new Size(480,status.Bottom+10);
        // index is copied on each iteration so that every browse handler refers to its own source.
        for(int i=0;i<r.sources.Length;i++){int index=i;int y=i*58;fields.Controls.Add(new Label{Text=Engine.InputLabel(r,i),Left=0,Top=y,Width=240,Height=20,AutoEllipsis=true});var check=new Label{Text="CRC32値 —",Left=240,Top=y,Width=216,Height=20,TextAlign=ContentAlignment.TopRight,ForeColor=Color.DimGray};fields.Controls.Add(check);var box=new TextBox{Left=0,Top=y+22,Width=382,ReadOnly=true};paths.Add(box);fields.Controls.Add(box);var b=new Button{Text="参照…",Left=390,Top=y+20,Width=66,Height=27};
            // Files over 16777216 bytes are rejected before they are read. The CRC is displayed
            // first, then Engine.Matches decides OK or NG. If an exception occurs after the CRC
            // was shown, that text is kept and NG is appended.
            b.Click+=(s,e)=>{using(var d=new OpenFileDialog{Title=Engine.InputLabel(r,index),Filter="入力ファイル|*.fds;*.rom;*.bin|すべてのファイル|*.*",CheckFileExists=true}){if(d.ShowDialog(this)==DialogResult.OK){box.Text=d.FileName;check.Text="確認中…";check.ForeColor=Color.DimGray;check.Refresh();try{if(new FileInfo(d.FileName).Length>16777216L)throw new Exception("対応する入力サイズを超えています。");var data=File.ReadAllBytes(d.FileName);check.Text="CRC32値 "+Engine.Crc32(data);bool ok=Engine.Matches(r.sources[index],data);check.Text="CRC32値 "+Engine.Crc32(data)+"  "+(ok?"OK":"NG");check.ForeColor=ok?Color.FromArgb(20,115,55):Color.Firebrick;status.Text=ok?(r.sources[index].files!=null?"ゲームデータ：一致（"+r.sources[index].files.Length+"/"+r.sources[index].files.Length+"）":"対応する入力と一致しました。"):"入力不一致です。ファイルの版・ヘッダー等を確認してください。";}catch(Exception x){check.Text=(check.Text.StartsWith("CRC32値 ")?check.Text:"CRC32値 —")+"  NG";check.ForeColor=Color.Firebrick;status.Text=x.Message;}}}};fields.Controls.Add(b);}
    }

    /// <summary>変換の終了をボタン状態と表示まで確実に返す</summary>
    private void ConvertClick(object sender, EventArgs args)
    {
        // Disabled for the whole run; finally re-enables it whether conversion failed, the file
        // was saved, or the save was cancelled.
        convert.Enabled = false;
        UseWaitCursor = true;
        try
        {
            var r = recipes[games.SelectedIndex];
            var files = paths.Select(b => b.Text).ToArray();
            status.Text = "入力・完成イメージを確認しています…";
            status.Refresh();
            // Conversion finishes before the save dialog opens, so input errors appear without
            // asking for a path.
            byte[] dest = Engine.Convert(r, files);
            using (var d = new SaveFileDialog
            {
                Title = "完成NESの保存先",
                FileName = r.output,
                Filter = "NESイメージ|*.nes",
                DefaultExt = "nes",
                AddExtension = true,
                OverwritePrompt = true
            })
            {
                // Cleared so that the dialog does not show a wait cursor.
                UseWaitCursor = false;
                if (d.ShowDialog(this) == DialogResult.OK)
                {
                    // The patch path is appended after the inputs; the final true differs from the
                    // command-line call, which passes false.
                    Engine.Save(d.FileName, dest, files.Concat(new[] { patchPath }).ToArray(), true);
                    status.Text = "保存しました：" + Path.GetFileName(d.FileName);
                }
                else status.Text = "保存をキャンセルしました。";
            }
        }
        catch (Exception ex)
        {
            status.Text = "変換できませんでした。";
            MessageBox.Show(this, ex.Message, "変換エラー", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            UseWaitCursor = false;
            convert.Enabled = true;
        }
    }
}
