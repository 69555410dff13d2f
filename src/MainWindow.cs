/*
 * Runs a one-window setup wizard that installs an app from a zip archive embedded in its own
 * assembly. The constructor builds the window from a XAML string and wires the buttons. The
 * install button hands work to a thread-pool worker, which stops running copies inside the target
 * folder, extracts every entry, creates optional shortcuts and writes a per-user uninstall entry.
 * The worker records each file it writes in installedFiles, and the uninstall script is built from
 * that list, so shortcuts must be created before registration. Control updates from the worker all
 * go through the Dispatcher, and the three pages share one grid cell, with only one visible at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace BelveDor {
  public class MainWindow : Window {
    /// <summary>
    /// Holds the whole visual tree, which BuildUI parses at runtime; elements with x:Name are the
    /// ones the code looks up. The progress bar's template names PART_Track and PART_Indicator, so
    /// ProgressBar itself sizes the indicator's width from Value between 0 and 100. Both pixel
    /// brushes tile a 9 by 8 cell holding a block 6 px wide, which gives 6 px segments with 3 px
    /// gaps. The setup, progress and finish pages sit in one grid cell and are switched only by
    /// Visibility.
    /// </summary>
    private const string Xaml = @"
<Border xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'
        xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'
        Background='#0E0D0C' BorderBrush='#2A2724' BorderThickness='1' CornerRadius='12' ClipToBounds='True'>
  <Border.Resources>
    <SolidColorBrush x:Key='Fg' Color='#F1EBDF'/>
    <SolidColorBrush x:Key='Muted' Color='#948C7F'/>
    <SolidColorBrush x:Key='Faint' Color='#5C5750'/>
    <SolidColorBrush x:Key='Accent' Color='#FF5C8A'/>
    <SolidColorBrush x:Key='OnAccent' Color='#1C0911'/>
    <FontFamily x:Key='Display'>Bahnschrift, Leelawadee UI</FontFamily>

    <DrawingBrush x:Key='PixelsOn' TileMode='Tile' Viewport='0,0,9,8' ViewportUnits='Absolute' Stretch='None'>
      <DrawingBrush.Drawing>
        <DrawingGroup>
          <GeometryDrawing Brush='Transparent'><GeometryDrawing.Geometry><RectangleGeometry Rect='0,0,9,8'/></GeometryDrawing.Geometry></GeometryDrawing>
          <GeometryDrawing Brush='#FF5C8A'><GeometryDrawing.Geometry><RectangleGeometry Rect='0,0,6,8'/></GeometryDrawing.Geometry></GeometryDrawing>
        </DrawingGroup>
      </DrawingBrush.Drawing>
    </DrawingBrush>
    <DrawingBrush x:Key='PixelsOff' TileMode='Tile' Viewport='0,0,9,8' ViewportUnits='Absolute' Stretch='None'>
      <DrawingBrush.Drawing>
        <DrawingGroup>
          <GeometryDrawing Brush='Transparent'><GeometryDrawing.Geometry><RectangleGeometry Rect='0,0,9,8'/></GeometryDrawing.Geometry></GeometryDrawing>
          <GeometryDrawing Brush='#2A2724'><GeometryDrawing.Geometry><RectangleGeometry Rect='0,0,6,8'/></GeometryDrawing.Geometry></GeometryDrawing>
        </DrawingGroup>
      </DrawingBrush.Drawing>
    </DrawingBrush>

    <Style TargetType='TextBlock'>
      <Setter Property='Foreground' Value='{StaticResource Fg}'/>
      <Setter Property='FontSize' Value='13'/>
    </Style>

    <Style x:Key='Primary' TargetType='Button'>
      <Setter Property='Foreground' Value='{StaticResource OnAccent}'/>
      <Setter Property='Background' Value='#FF5C8A'/>
      <Setter Property='FontSize' Value='14'/>
      <Setter Property='FontWeight' Value='SemiBold'/>
      <Setter Property='Height' Value='42'/>
      <Setter Property='Padding' Value='26,0'/>
      <Setter Property='Cursor' Value='Hand'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Button'>
            <Border x:Name='b' Background='{TemplateBinding Background}' CornerRadius='6' Padding='{TemplateBinding Padding}'>
              <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#FF7AA0'/></Trigger>
              <Trigger Property='IsPressed' Value='True'><Setter TargetName='b' Property='RenderTransform'><Setter.Value><TranslateTransform Y='1'/></Setter.Value></Setter></Trigger>
              <Trigger Property='IsEnabled' Value='False'><Setter TargetName='b' Property='Opacity' Value='0.35'/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style x:Key='Ghost' TargetType='Button'>
      <Setter Property='Foreground' Value='{StaticResource Fg}'/>
      <Setter Property='FontSize' Value='14'/>
      <Setter Property='FontWeight' Value='SemiBold'/>
      <Setter Property='Height' Value='42'/>
      <Setter Property='Padding' Value='18,0'/>
      <Setter Property='Cursor' Value='Hand'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Button'>
            <Border x:Name='b' Background='Transparent' BorderBrush='#36332E' BorderThickness='1' CornerRadius='6' Padding='{TemplateBinding Padding}'>
              <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='b' Property='Background' Value='#1F1D1A'/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style x:Key='Chrome' TargetType='Button'>
      <Setter Property='Foreground' Value='{StaticResource Muted}'/>
      <Setter Property='Width' Value='44'/>
      <Setter Property='Height' Value='36'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='Button'>
            <Border x:Name='b' Background='Transparent'>
              <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsMouseOver' Value='True'>
                <Setter TargetName='b' Property='Background' Value='#1F1D1A'/>
                <Setter Property='Foreground' Value='#F1EBDF'/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style TargetType='TextBox'>
      <Setter Property='Foreground' Value='{StaticResource Fg}'/>
      <Setter Property='CaretBrush' Value='{StaticResource Fg}'/>
      <Setter Property='SelectionBrush' Value='#FF5C8A'/>
      <Setter Property='FontSize' Value='12'/>
      <Setter Property='Height' Value='42'/>
      <Setter Property='VerticalContentAlignment' Value='Center'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='TextBox'>
            <Border x:Name='b' Background='#090908' BorderBrush='#36332E' BorderThickness='1' CornerRadius='6' Padding='12,0'>
              <ScrollViewer x:Name='PART_ContentHost' VerticalAlignment='Center'/>
            </Border>
            <ControlTemplate.Triggers>
              <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='b' Property='BorderBrush' Value='#FF5C8A'/></Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style TargetType='CheckBox'>
      <Setter Property='Foreground' Value='{StaticResource Muted}'/>
      <Setter Property='FontSize' Value='13'/>
      <Setter Property='Cursor' Value='Hand'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='CheckBox'>
            <StackPanel Orientation='Horizontal' Background='Transparent'>
              <Border x:Name='box' Width='18' Height='18' CornerRadius='4' BorderBrush='#46423C' BorderThickness='1' Background='Transparent' VerticalAlignment='Center'>
                <Path x:Name='tick' Data='M4,9 L7.5,12.5 L14,5.5' Stroke='#1C0911' StrokeThickness='2' Visibility='Collapsed'/>
              </Border>
              <ContentPresenter Margin='12,0,0,0' VerticalAlignment='Center'/>
            </StackPanel>
            <ControlTemplate.Triggers>
              <Trigger Property='IsChecked' Value='True'>
                <Setter TargetName='box' Property='Background' Value='#FF5C8A'/>
                <Setter TargetName='box' Property='BorderBrush' Value='#FF5C8A'/>
                <Setter TargetName='tick' Property='Visibility' Value='Visible'/>
                <Setter Property='Foreground' Value='#F1EBDF'/>
              </Trigger>
            </ControlTemplate.Triggers>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>

    <Style TargetType='ProgressBar'>
      <Setter Property='Height' Value='8'/>
      <Setter Property='Template'>
        <Setter.Value>
          <ControlTemplate TargetType='ProgressBar'>
            <Grid>
              <Border x:Name='PART_Track' Background='{StaticResource PixelsOff}'/>
              <Border x:Name='PART_Indicator' Background='{StaticResource PixelsOn}' HorizontalAlignment='Left'/>
            </Grid>
          </ControlTemplate>
        </Setter.Value>
      </Setter>
    </Style>
  </Border.Resources>

  <Grid>
    <Grid.ColumnDefinitions>
      <ColumnDefinition Width='220'/>
      <ColumnDefinition Width='*'/>
    </Grid.ColumnDefinitions>

    <!-- brand panel -->
    <Border Background='#FF5C8A' CornerRadius='11,0,0,11'>
    <Grid x:Name='Side'>
      <Image x:Name='Logo' Width='84' Height='84' HorizontalAlignment='Left' VerticalAlignment='Top' Margin='28,40,0,0' RenderTransformOrigin='0.5,0.5'>
        <Image.RenderTransform><RotateTransform Angle='-8'/></Image.RenderTransform>
        <Image.Effect><DropShadowEffect xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' BlurRadius='18' ShadowDepth='6' Direction='270' Opacity='0.35' Color='#1C0911'/></Image.Effect>
      </Image>
      <StackPanel VerticalAlignment='Bottom' Margin='28,0,24,30'>
        <TextBlock Text='QUAVITRO' FontFamily='{StaticResource Display}' FontWeight='Bold' FontSize='30' Foreground='{StaticResource OnAccent}'/>
        <TextBlock Text='LIVE GAME LAUNCHER' FontFamily='{StaticResource Display}' FontWeight='SemiBold' FontSize='10' Foreground='{StaticResource OnAccent}' Opacity='0.7' Margin='1,2,0,0'/>
        <StackPanel Orientation='Horizontal' Margin='1,22,0,0'>
          <Rectangle Width='6' Height='6' Fill='{StaticResource OnAccent}' Margin='0,0,3,0'/>
          <Rectangle Width='6' Height='6' Fill='{StaticResource OnAccent}' Margin='0,0,3,0'/>
          <Rectangle Width='6' Height='6' Fill='{StaticResource OnAccent}' Margin='0,0,3,0' Opacity='0.35'/>
          <TextBlock Text='v1.0.7' FontFamily='{StaticResource Display}' FontSize='11' Foreground='{StaticResource OnAccent}' Opacity='0.7' Margin='8,-4,0,0'/>
        </StackPanel>
      </StackPanel>
    </Grid>
    </Border>

    <Grid Grid.Column='1'>
      <Grid.RowDefinitions>
        <RowDefinition Height='36'/>
        <RowDefinition Height='*'/>
      </Grid.RowDefinitions>

      <Grid x:Name='TitleBar' Background='Transparent'>
        <StackPanel Orientation='Horizontal' HorizontalAlignment='Right'>
          <Button x:Name='BtnMin' Style='{StaticResource Chrome}' Content='&#xE921;' FontFamily='Segoe MDL2 Assets' FontSize='10'/>
          <Button x:Name='BtnClose' Style='{StaticResource Chrome}' Content='&#xE8BB;' FontFamily='Segoe MDL2 Assets' FontSize='10'/>
        </StackPanel>
      </Grid>

      <Grid Grid.Row='1' Margin='36,0,36,30'>

        <!-- setup -->
        <DockPanel x:Name='SetupPage'>
          <StackPanel DockPanel.Dock='Top'>
            <TextBlock Text='ติดตั้ง QuaviTro Live' FontSize='24' FontWeight='Bold'/>
            <TextBlock Text='ใช้เวลาไม่ถึงนาที' Foreground='{StaticResource Muted}' Margin='0,4,0,0'/>
          </StackPanel>

          <Grid DockPanel.Dock='Bottom'>
            <Button x:Name='BtnCancel' Style='{StaticResource Ghost}' Content='ยกเลิก' HorizontalAlignment='Left'/>
            <Button x:Name='BtnInstall' Style='{StaticResource Primary}' Content='ติดตั้ง' HorizontalAlignment='Right' MinWidth='140'/>
          </Grid>

          <StackPanel VerticalAlignment='Center'>
            <TextBlock Text='ติดตั้งที่' Foreground='{StaticResource Faint}' FontSize='12' Margin='0,0,0,8'/>
            <Grid>
              <Grid.ColumnDefinitions>
                <ColumnDefinition Width='*'/>
                <ColumnDefinition Width='Auto'/>
              </Grid.ColumnDefinitions>
              <TextBox x:Name='PathInput' FontFamily='Consolas'/>
              <Button x:Name='BtnBrowse' Grid.Column='1' Style='{StaticResource Ghost}' Content='เปลี่ยน' Margin='8,0,0,0'/>
            </Grid>
            <CheckBox x:Name='ChkDesktop' Content='สร้างทางลัดบนเดสก์ท็อป' IsChecked='True' Margin='0,22,0,0'/>
            <CheckBox x:Name='ChkStartMenu' Content='เพิ่มในเมนู Start' IsChecked='True' Margin='0,12,0,0'/>
          </StackPanel>
        </DockPanel>

        <!-- progress -->
        <StackPanel x:Name='ProgressPage' VerticalAlignment='Center' Visibility='Collapsed'>
          <TextBlock x:Name='TxtPercent' Text='0%' FontFamily='{StaticResource Display}' FontWeight='Bold' FontSize='72' Margin='-3,0,0,0'/>
          <TextBlock Text='กำลังติดตั้ง' FontSize='16' FontWeight='SemiBold' Margin='0,0,0,22'/>
          <ProgressBar x:Name='Progress' Minimum='0' Maximum='100'/>
          <TextBlock x:Name='TxtDetail' Foreground='{StaticResource Faint}' FontSize='12' TextTrimming='CharacterEllipsis' Margin='0,12,0,0'/>
        </StackPanel>

        <!-- finish -->
        <DockPanel x:Name='FinishPage' Visibility='Collapsed'>
          <Grid DockPanel.Dock='Bottom'>
            <Button x:Name='BtnFinish' Style='{StaticResource Primary}' Content='เสร็จสิ้น' HorizontalAlignment='Right' MinWidth='140'/>
          </Grid>
          <StackPanel VerticalAlignment='Center'>
            <StackPanel Orientation='Horizontal' Margin='0,0,0,18'>
              <Ellipse Width='10' Height='10' Fill='{StaticResource Accent}' VerticalAlignment='Center'>
                <Ellipse.Effect><DropShadowEffect BlurRadius='12' ShadowDepth='0' Color='#FF5C8A' Opacity='0.8'/></Ellipse.Effect>
              </Ellipse>
              <TextBlock Text='READY' FontFamily='{StaticResource Display}' FontWeight='SemiBold' FontSize='12' Foreground='{StaticResource Accent}' Margin='10,0,0,0' VerticalAlignment='Center'/>
            </StackPanel>
            <TextBlock Text='พร้อมไลฟ์แล้ว' FontSize='30' FontWeight='Bold'/>
            <TextBlock Text='QuaviTro Live ติดตั้งบนเครื่องนี้เรียบร้อย' Foreground='{StaticResource Muted}' Margin='0,6,0,28'/>
            <CheckBox x:Name='ChkLaunchNow' Content='เปิดโปรแกรมเลย' IsChecked='True'/>
          </StackPanel>
        </DockPanel>

      </Grid>
    </Grid>
  </Grid>
</Border>";

    /// <summary>
    /// Root of the parsed XAML. Find looks names up in its namescope, so it must be set before any
    /// Find call.
    /// </summary>
    private FrameworkElement root;
    private FrameworkElement setupPage, progressPage, finishPage;
    private TextBox pathInput;
    private CheckBox chkDesktop, chkStartMenu, chkLaunchNow;
    private ProgressBar progressBar;
    private TextBlock txtPercent, txtDetail;
    /// <summary>
    /// Starts as the per-user default and is replaced by the trimmed text box value when
    /// installation starts; every later path is built from it.
    /// </summary>
    private string installDir;
    /// <summary>
    /// Set only after extraction succeeds; shortcut creation, registration and LaunchApp read it
    /// after that point.
    /// </summary>
    private string exePath;
    /// <summary>Full paths of the files this setup wrote, which the uninstall script deletes.</summary>
    private readonly List<string> installedFiles = new List<string>();

    public MainWindow() {
      Title = "QuaviTro Live Setup";
      Width = 640; Height = 420;
      WindowStartupLocation = WindowStartupLocation.CenterScreen;
      // WPF accepts AllowsTransparency only with WindowStyle.None. With the transparent
      // background, the rounded corners of the XAML border show through, and the title bar grid
      // supplies dragging.
      WindowStyle = WindowStyle.None;
      AllowsTransparency = true;
      Background = Brushes.Transparent;
      ResizeMode = ResizeMode.NoResize;
      FontFamily = new FontFamily("Leelawadee UI, Segoe UI");
      TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);

      // The default target lies under the user's local app data, so no elevated rights are needed;
      // the user can change it before installing.
      string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
      installDir = Path.Combine(localAppData, "Programs", "QuaviTro Live");

      BuildUI();
    }

    /// <summary>
    /// Returns null when the name is absent or the element is of another type.
    /// </summary>
    private T Find<T>(string name) where T : class { return root.FindName(name) as T; }

    /// <summary>
    /// Returns null rather than throwing when the resource is missing or cannot be decoded, so the
    /// logo is simply left empty.
    /// </summary>
    private BitmapImage LoadEmbeddedImage(string resourceName) {
      try {
        using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)) {
          if (s == null) return null;
          BitmapImage img = new BitmapImage();
          img.BeginInit();
          img.StreamSource = s;
          // OnLoad reads the whole image before EndInit returns; without it the bitmap would read
          // lazily from a stream that the using block has already disposed.
          img.CacheOption = BitmapCacheOption.OnLoad;
          img.EndInit();
          // Freezing makes the bitmap read-only and usable from any thread.
          img.Freeze();
          return img;
        }
      } catch {
        return null;
      }
    }

    private void BuildUI() {
      // Malformed XAML makes Parse throw, and that exception would surface from the constructor.
      root = (FrameworkElement)XamlReader.Parse(Xaml);
      Content = root;

      setupPage     = Find<FrameworkElement>("SetupPage");
      progressPage  = Find<FrameworkElement>("ProgressPage");
      finishPage    = Find<FrameworkElement>("FinishPage");
      pathInput     = Find<TextBox>("PathInput");
      chkDesktop    = Find<CheckBox>("ChkDesktop");
      chkStartMenu  = Find<CheckBox>("ChkStartMenu");
      chkLaunchNow  = Find<CheckBox>("ChkLaunchNow");
      progressBar   = Find<ProgressBar>("Progress");
      txtPercent    = Find<TextBlock>("TxtPercent");
      txtDetail     = Find<TextBlock>("TxtDetail");

      pathInput.Text = installDir;

      BitmapImage logoImg = LoadEmbeddedImage("LogoPng");
      if (logoImg != null) Find<Image>("Logo").Source = logoImg;

      // DragMove throws unless the left button is down, hence the state check.
      Find<Grid>("TitleBar").MouseLeftButtonDown += (s, e) => { if (e.ButtonState == MouseButtonState.Pressed) DragMove(); };
      Find<Button>("BtnMin").Click += (s, e) => WindowState = WindowState.Minimized;
      Find<Button>("BtnClose").Click += (s, e) => Close();
      Find<Button>("BtnCancel").Click += (s, e) => Close();
      Find<Button>("BtnInstall").Click += StartInstallation;
      Find<Button>("BtnBrowse").Click += (s, e) => {
        // The WinForms dialog starts at the current text. A fixed app subfolder is appended to the
        // chosen folder, so the files go into a new subfolder rather than loose into the folder
        // that was picked.
        System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog {
          Description = "เลือกโฟลเดอร์สำหรับติดตั้ง QuaviTro Live",
          SelectedPath = pathInput.Text
        };
        if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
          pathInput.Text = Path.Combine(fbd.SelectedPath, "QuaviTro Live");
        }
      };
      // Launch is attempted before closing; a failed launch shows its own message and the window
      // still closes.
      Find<Button>("BtnFinish").Click += (s, e) => {
        if (chkLaunchNow.IsChecked == true) LaunchApp();
        Close();
      };
    }

    /// <summary>
    /// Runs on the UI thread. Only validation and the page switch happen here; the rest runs on a
    /// pool thread, so the window keeps repainting during extraction.
    /// </summary>
    private void StartInstallation(object sender, RoutedEventArgs e) {
      installDir = pathInput.Text.Trim();
      // Whitespace-only input trims to empty and is rejected here; other invalid paths surface as
      // exceptions inside DoExtraction.
      if (string.IsNullOrEmpty(installDir)) {
        MessageBox.Show("กรุณาระบุโฟลเดอร์สำหรับติดตั้ง", "QuaviTro Live", MessageBoxButton.OK, MessageBoxImage.Warning);
        return;
      }

      // Hiding the setup page also removes the install button from view, so a second run cannot be
      // queued.
      setupPage.Visibility = Visibility.Collapsed;
      progressPage.Visibility = Visibility.Visible;

      ThreadPool.QueueUserWorkItem(state => DoExtraction());
    }

    /// <summary>
    /// Must run before extraction. It makes up to three passes. Each pass kills every process of
    /// that name whose executable lies inside the install folder and waits up to 5 seconds for each
    /// to exit. A pass that finds none returns at once; otherwise it pauses 600 ms and looks again.
    /// </summary>
    private void CloseRunningApp() {
      // QuaviTro Live.exe ตัวเก่าล็อกไฟล์ไว้ ทำให้ ZipFileExtensions.ExtractToFile
      // ล้ม IOException แล้วติดตั้งไม่สำเร็จ (พบตอนติดตั้งทับเวอร์ชันเก่า)
      string dirFull = Path.GetFullPath(installDir).TrimEnd('\\') + "\\";
      for (int i = 0; i < 3; i++) {
        bool found = false;
        foreach (Process p in Process.GetProcessesByName("QuaviTro Live")) {
          // MainModule throws for processes the caller cannot open or that have already exited;
          // the empty catch skips such processes.
          try {
            string fn = p.MainModule.FileName;
            // dirFull always ends in a backslash, so a sibling folder whose name extends this one
            // does not match. For example, "...\QuaviTro Live2\QuaviTro Live.exe" does not start
            // with "...\QuaviTro Live\". The comparison ignores case because Windows paths are
            // case-insensitive.
            if (fn != null && fn.StartsWith(dirFull, StringComparison.OrdinalIgnoreCase)) {
              found = true;
              p.Kill();
              p.WaitForExit(5000);
            }
          } catch { }
        }
        // A pass with no match means the folder is free; only a kill leads to another pass.
        if (!found) return;
        Thread.Sleep(600);
      }
    }

    /// <summary>
    /// Overwrites an existing file. An IOException, such as a file still locked by a process that
    /// is shutting down, is retried: attempts 0 through 12 make 13 tries with 12 pauses of 500 ms,
    /// about 6 seconds, before the 13th failure is rethrown. Other exception types propagate at
    /// once.
    /// </summary>
    private static void ExtractWithRetry(ZipArchiveEntry entry, string destPath) {
      for (int attempt = 0; ; attempt++) {
        try {
          entry.ExtractToFile(destPath, true);
          return;
        } catch (IOException) {
          if (attempt >= 12) throw;
          Thread.Sleep(500);
        }
      }
    }

    /// <summary>
    /// Runs on a pool thread, so every control change is posted with BeginInvoke. Order matters:
    /// old copies are stopped before files are overwritten, exePath is set before shortcuts use it,
    /// and shortcuts are added to installedFiles before RegisterWindowsUninstall writes the
    /// uninstall script from that list. Any exception returns the user to the setup page with its
    /// message.
    /// </summary>
    private void DoExtraction() {
      try {
        if (!Directory.Exists(installDir)) Directory.CreateDirectory(installDir);
        Dispatcher.BeginInvoke((Action)(() => { txtDetail.Text = "ปิดโปรแกรมเวอร์ชันเก่า"; }));
        CloseRunningApp();

        using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("Payload")) {
          // A missing resource is turned into an exception, so it takes the same failure path as
          // extraction errors.
          if (payload == null) throw new Exception("ไม่พบไฟล์โปรแกรมในตัวติดตั้ง");

          using (ZipArchive archive = new ZipArchive(payload, ZipArchiveMode.Read)) {
            // Count includes folder entries, so the percentage counts every entry, not only files.
            int total = archive.Entries.Count;
            int current = 0;
            
            foreach (ZipArchiveEntry entry in archive.Entries) {
              current++;
              // Example: entry 7 of 40 gives 7 / 40 = 0.175; times 100 that is 17.5, truncated to
              // 17. The last entry gives 100.
              int percent = (int)(((double)current / total) * 100);

              // ใช้ชื่อไฟล์ตรงๆ (spaces พิมพ์ธรรมดา) ห้าม encode เป็น %20 เวลาต่อ path
              string destPath = Path.Combine(installDir, entry.FullName);
              // Zip folder entries have an empty Name and a FullName ending in a slash. Such
              // folders are created but not added to installedFiles.
              if (string.IsNullOrEmpty(entry.Name)) {
                Directory.CreateDirectory(destPath);
              } else {
                string destDir = Path.GetDirectoryName(destPath);
                if (!Directory.Exists(destDir)) Directory.CreateDirectory(destDir);
                ExtractWithRetry(entry, destPath);
                // GetFullPath turns the zip's forward slashes into backslashes, and the folder
                // walk in WriteUninstallScript relies on that.
                installedFiles.Add(Path.GetFullPath(destPath));

                // The UI is posted on every tenth entry and on the last one, but only when that
                // entry is a file. With 25 entries, updates fire at 10, 20 and 25 if those are
                // files.
                if (current % 10 == 0 || current == total) {
                  // Copied into a local so the posted lambda shows this entry's name even though
                  // the loop has moved on by the time it runs.
                  string fileName = entry.Name;
                  Dispatcher.BeginInvoke((Action)(() => {
                    progressBar.Value = percent;
                    txtPercent.Text = percent + "%";
                    txtDetail.Text = fileName;
                  }));
                }
              }
            }
          }
        }

        // The executable path is fixed relative to the install folder; LaunchApp checks that it
        // exists before starting it.
        exePath = Path.Combine(installDir, "QuaviTro Live.exe");
        Dispatcher.BeginInvoke((Action)(() => { txtDetail.Text = "สร้างทางลัด"; }));
        CreateShortcuts();
        RegisterWindowsUninstall();
        Thread.Sleep(300);

        // The finish page is shown only after shortcuts and registration return. Both catch their
        // own errors, so a failure in either does not stop this step.
        Dispatcher.BeginInvoke((Action)(() => {
          progressPage.Visibility = Visibility.Collapsed;
          finishPage.Visibility = Visibility.Visible;
        }));
      } catch (Exception ex) {
        // Files already extracted are left in place when the wizard falls back to the setup page.
        Dispatcher.BeginInvoke((Action)(() => {
          MessageBox.Show("ติดตั้งไม่สำเร็จ\n\n" + ex.Message, "QuaviTro Live", MessageBoxButton.OK, MessageBoxImage.Error);
          progressPage.Visibility = Visibility.Collapsed;
          setupPage.Visibility = Visibility.Visible;
        }));
      }
    }

    /// <summary>
    /// Called from the worker thread. WPF controls can only be read on their own thread, so the
    /// checkbox states are read through a blocking Dispatcher.Invoke.
    /// </summary>
    private void CreateShortcuts() {
      bool desktop = false, startMenu = false;
      Dispatcher.Invoke(() => {
        desktop = chkDesktop.IsChecked == true;
        startMenu = chkStartMenu.IsChecked == true;
      });

      try {
        // WScript.Shell is created by ProgID and driven through dynamic late binding. When it is
        // unavailable, no shortcut is made and installation still completes.
        Type t = Type.GetTypeFromProgID("WScript.Shell");
        if (t == null) return;
        dynamic shell = Activator.CreateInstance(t);

        if (desktop) {
          string desk = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
          string lnk = Path.Combine(desk, "QuaviTro Live.lnk");
          dynamic s = shell.CreateShortcut(lnk);
          s.TargetPath = exePath;
          s.WorkingDirectory = installDir;
          // The ,0 suffix selects the first icon resource in the executable.
          s.IconLocation = exePath + ",0";
          s.Save();
          // Recorded so the uninstall script deletes the shortcut. Shortcut paths lie outside
          // installDir, so the folder walk never removes their folders.
          installedFiles.Add(lnk);
        }
        if (startMenu) {
          string progs = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
          string dir = Path.Combine(progs, "QuaviTro Live");
          // A dedicated rd line in the uninstall script removes this Start menu subfolder again,
          // which succeeds only if the folder is empty.
          if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);
          string lnk = Path.Combine(dir, "QuaviTro Live.lnk");
          dynamic s = shell.CreateShortcut(lnk);
          s.TargetPath = exePath;
          s.WorkingDirectory = installDir;
          s.IconLocation = exePath + ",0";
          s.Save();
          installedFiles.Add(lnk);
        }
      } catch (Exception ex) {
        // Errors are only written to the console; installation continues without the missing
        // shortcuts.
        Console.WriteLine("Shortcut creation error: " + ex.Message);
      }
    }

    /// <summary>
    /// Writes a per-user Uninstall key under HKCU, which lists the app among the system's installed
    /// programs without admin rights. Any failure, including a failure to write the script, is
    /// swallowed so installation still finishes.
    /// </summary>
    private void RegisterWindowsUninstall() {
      try {
        string regPath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\QuaviTroLive";
        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(regPath)) {
          if (key != null) {
            key.SetValue("DisplayName", "QuaviTro Live");
            key.SetValue("DisplayVersion", "1.0.7");
            key.SetValue("Publisher", "QuaviTro Live");
            key.SetValue("InstallLocation", installDir);
            key.SetValue("DisplayIcon", exePath);
            // When the text after cmd /c starts with a quote, cmd strips the first and last quote.
            // The doubled quotes therefore leave the script path quoted, which keeps a path with
            // spaces intact. This value is written last, so by then the script lists every
            // recorded file.
            key.SetValue("UninstallString", "cmd.exe /c \"\"" + WriteUninstallScript(regPath) + "\"\"");
          }
        }
      } catch { }
    }

    /// <summary>
    /// Writes a script into installDir that deletes only the files this setup wrote, then the
    /// folders they leave empty, the uninstall entry and itself, so other files in a folder the
    /// user chose are kept. The script is UTF-8, so paths with Thai letters survive.
    /// </summary>
    private string WriteUninstallScript(string regPath) {
      // Doubling % stops cmd from expanding variables inside batch lines; a folder named 50%off
      // becomes 50%%off in the script.
      Func<string, string> quote = p => "\"" + p.Replace("%", "%%") + "\"";
      string full = Path.GetFullPath(installDir);
      string installRoot = full.TrimEnd('\\');
      // chcp 65001 switches the console to UTF-8 before any path line is read. File.WriteAllLines
      // writes UTF-8 without a byte order mark, so the first line stays readable to cmd.
      List<string> lines = new List<string> { "@echo off", "chcp 65001 >nul" };
      List<string> dirs = new List<string>();
      foreach (string file in installedFiles) {
        lines.Add("del /f /q " + quote(file));
        // Only folders inside installDir are removed, never those that hold the shortcuts.
        string dir = Path.GetDirectoryName(file);
        // Walks upward from the file's folder and adds each folder that lies strictly inside
        // installRoot. Example: with root C:\Apps\X and file C:\Apps\X\a\b\f.dll, it adds
        // C:\Apps\X\a\b, then C:\Apps\X\a, and stops at C:\Apps\X. It also stops at a folder
        // already listed, since that folder's parents were added when it was first listed.
        while (dir.StartsWith(installRoot + "\\", StringComparison.OrdinalIgnoreCase) && dir.Length > installRoot.Length + 1 && !dirs.Contains(dir)) {
          dirs.Add(dir);
          dir = Path.GetDirectoryName(dir);
        }
      }
      // Deeper folders are longer, so they are removed before their parents. Plain rd removes a
      // folder only when it is empty.
      dirs.Sort((a, b) => b.Length - a.Length);
      // Example: C:\Apps\X\a\b (length 13) sorts before C:\Apps\X\a (length 11). 2>nul hides the
      // error that rd reports for a folder that still holds other files.
      foreach (string folder in dirs) lines.Add("rd " + quote(folder) + " 2>nul");
      lines.Add("rd " + quote(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "QuaviTro Live")) + " 2>nul");
      // The key path matches the one RegisterWindowsUninstall created.
      lines.Add("reg delete " + quote(@"HKCU\" + regPath) + " /f >nul");
      // %~f0 expands to the script's own full path. After deleting itself, the script tries to
      // remove installDir, which succeeds only if nothing else is left in it.
      lines.Add("del /f /q \"%~f0\" & rd " + quote(full) + " 2>nul");
      // The script lives in installDir and is not in installedFiles; its own last line removes it.
      string script = Path.Combine(full, "Uninstall QuaviTro Live.cmd");
      File.WriteAllLines(script, lines);
      return script;
    }

    /// <summary>
    /// The working directory is the install folder, so relative paths used by the started process
    /// resolve against that folder.
    /// </summary>
    private void LaunchApp() {
      try {
        if (File.Exists(exePath)) {
          Process.Start(new ProcessStartInfo {
            FileName = exePath,
            WorkingDirectory = installDir
          });
        }
      } catch (Exception ex) {
        MessageBox.Show("เปิดโปรแกรมไม่ได้: " + ex.Message);
      }
    }
  }
}
