/*
 * A WPF installer window whose controls all come from an embedded XAML resource, moving through
 * stages from Ready to Complete or Failed, with Checking and Downloading used only in update mode.
 * SetStage is the single place that rewrites the texts, button states, progress bar and taskbar
 * progress for a stage; in update mode SetUpdateText then overrides them. The primary button opens
 * the installed app, raises UpdateRequested, shows a stage in preview, or starts InstallAsync.
 * InstallAsync runs InstallPackage on a worker thread, and progress returns to the UI through
 * Dispatcher.Invoke. The shared busy flag blocks repeat clicks and window closing until the
 * install ends.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using Microsoft.Win32;

namespace Oblaro.Installer {
  /// <summary>
  /// Wraps a Window instead of deriving from it, and finds every control by name through Part, so a
  /// renamed element in the XAML yields null and fails where it is used.
  /// </summary>
  public sealed class InstallerWindow {
    internal readonly Window window;
    private readonly bool preview;
    private readonly bool update;
    /// <summary>
    /// Current stage; the primary button reads it to decide whether a click opens the installed
    /// application.
    /// </summary>
    private InstallStage stage = InstallStage.Ready;
    internal string installPath;
    internal bool busy;
    /// <summary>
    /// Last bar percentage, from 0 to 100, kept so the Track resize handler can rescale Fill
    /// without a new SetStage call.
    /// </summary>
    private double progress;
    /// <summary>
    /// Called by the primary button in update mode outside preview instead of installing; with no
    /// handler attached, the click does nothing.
    /// </summary>
    internal Action UpdateRequested;
    /// <summary>
    /// Shown in the update-mode version label; when null, the embedded payload version is shown.
    /// </summary>
    internal string UpdateVersion;
    /// <summary>
    /// Returns null both when no element has the name and when the element is of another type.
    /// </summary>
    internal T Part<T>(string name) where T : class { return window.FindName(name) as T; }
    public InstallerWindow(bool previewOnly, bool updateMode = false) {
      preview = previewOnly;
      update = updateMode;
      // The whole visual tree comes from this resource, so every Part lookup depends on names
      // declared in it.
      using (Stream xaml = Assembly.GetExecutingAssembly().GetManifestResourceStream("Window.xaml")) window = (Window)XamlReader.Load(xaml);
      using (Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("app-icon.png")) {
        BitmapImage bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the image during EndInit, so the stream can be disposed when the using
        // block ends; Freeze makes the bitmap immutable and usable from any thread.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = icon;
        bitmap.EndInit();
        bitmap.Freeze();
        Part<Image>("BrandImage").Source = bitmap;
        window.Icon = bitmap;
      }
      Part<TextBlock>("VersionLabel").Text = "OBLARO " + PayloadInfo.Version + "  ·  WINDOWS 10 / 11";
      if (update) { window.Title = "Mise à jour Oblaro"; Part<TextBlock>("FooterNote").Text = "Votre compte et vos données sont conservés."; }
      // Created before the first SetStage call because SetStage writes taskbar progress every
      // time.
      window.TaskbarItemInfo = new TaskbarItemInfo();
      // Fill width is the track width times progress over 100; for example, a 500 px track at 43 %
      // gives 215 px.
      Part<Grid>("Track").SizeChanged += delegate(object s, SizeChangedEventArgs e) { Part<Border>("Fill").Width = e.NewSize.Width * progress / 100; };
      window.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) {
        // Ignores clicks that a child control has already handled, so only background clicks drag
        // the window; DragMove throws when the left button is no longer down, which is why that
        // exception is swallowed.
        if (e.Handled || e.ButtonState != MouseButtonState.Pressed) return;
        try { window.DragMove(); } catch (InvalidOperationException) { }
      };
      Part<Button>("CloseButton").Click += delegate { window.Close(); };
      // Cancels closing while busy, which also blocks the close button, since that button calls
      // Close.
      window.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) { if (busy) e.Cancel = true; };
      // The checks run in order: busy guard, Complete opens the app, update mode defers to
      // UpdateRequested, preview only shows the Installing stage, and only then does the real
      // install run.
      Part<Button>("PrimaryButton").Click += async delegate {
        if (busy) return;
        if (stage == InstallStage.Complete) { OpenApplication(); return; }
        if (update && !preview) { if (UpdateRequested != null) UpdateRequested(); return; }
        if (preview) { SetStage(InstallStage.Installing, 0); return; }
        await InstallAsync();
      };
      SetStage(InstallStage.Ready, 0);
    }
    /// <summary>
    /// Resets the shared texts to their defaults, then applies the texts for the given stage.
    /// Because it touches UI elements, worker code reaches it only through Dispatcher.Invoke.
    /// </summary>
    internal void SetStage(InstallStage next, double percent) {
      stage = next;
      Part<TextBlock>("Eyebrow").Text = "VOTRE ESPACE, EN UN INSTANT"; Part<TextBlock>("Description").Text = "Conversations, navigateur et fichiers.\nTout votre espace Oblaro, sur votre PC.";
      // The primary button is disabled during these four stages; Close stays enabled for Checking
      // and Downloading but not for Preparing or Installing.
      bool changing = next == InstallStage.Preparing || next == InstallStage.Installing || next == InstallStage.Checking || next == InstallStage.Downloading;
      Part<Button>("PrimaryButton").IsEnabled = !changing;
      Part<Button>("CloseButton").IsEnabled = next != InstallStage.Preparing && next != InstallStage.Installing;
      // Preparing shows the floored percent, so 43.7 becomes "43 %"; the other stages show a step
      // counter.
      Part<TextBlock>("Percentage").Text = next == InstallStage.Complete ? "03 / 03" : next == InstallStage.Installing ? "02 / 03" : next == InstallStage.Preparing ? Math.Floor(percent) + " %" : "01 / 03";
      // Only Preparing and Complete show progress on the bar; every other stage empties it.
      progress = next == InstallStage.Complete ? 100 : (next == InstallStage.Preparing ? percent : 0);
      Part<Border>("Fill").Width = Part<Grid>("Track").ActualWidth * progress / 100;
      window.TaskbarItemInfo.ProgressState = next == InstallStage.Installing ? TaskbarItemProgressState.Indeterminate : next == InstallStage.Preparing ? TaskbarItemProgressState.Normal : next == InstallStage.Failed ? TaskbarItemProgressState.Error : TaskbarItemProgressState.None;
      window.TaskbarItemInfo.ProgressValue = progress / 100;
      // The sweep is the moving highlight on the track; in update mode it also runs during
      // Checking and Preparing.
      bool sweep = next == InstallStage.Installing || (update && (next == InstallStage.Checking || next == InstallStage.Preparing));
      Part<Border>("Sweep").Visibility = sweep ? Visibility.Visible : Visibility.Collapsed;
      TranslateTransform transform = Part<Border>("Sweep").RenderTransform as TranslateTransform;
      // Clearing the animation first stops any earlier loop, so repeated calls never stack
      // animations.
      transform.BeginAnimation(TranslateTransform.XProperty, null);
      // Runs only when the system allows client-area animations, looping the offset from -130 to
      // 634 every 1.8 seconds.
      if (sweep && SystemParameters.ClientAreaAnimation) transform.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-130, 634, TimeSpan.FromSeconds(1.8)) { RepeatBehavior = RepeatBehavior.Forever });
      // The final else branch handles Failed and every other stage; it leaves Detail unchanged, so
      // callers write the failure detail afterwards.
      if (next == InstallStage.Ready) { Part<TextBlock>("Heading").Text = "Vos agents.\nÀ portée de main."; Part<TextBlock>("Stage").Text = "Prêt à vous accueillir"; Part<TextBlock>("Detail").Text = "Installation pour votre compte Windows. Si Oblaro est ouvert, il sera fermé. Vos données existantes sont conservées."; Part<Button>("PrimaryButton").Content = "Installer Oblaro   →"; }
      else if (next == InstallStage.Preparing) { Part<TextBlock>("Heading").Text = "On prépare\nvotre espace."; Part<TextBlock>("Stage").Text = "Préparation des fichiers"; Part<TextBlock>("Detail").Text = "Extraction du paquet intégré, puis vérification de son intégrité et de sa signature."; Part<Button>("PrimaryButton").Content = "Préparation…"; }
      else if (next == InstallStage.Installing) { Part<TextBlock>("Heading").Text = "Oblaro\nprend place."; Part<TextBlock>("Stage").Text = "Installation en cours"; Part<TextBlock>("Detail").Text = "Installation de l’application et de ses raccourcis. Patientez, cette fenêtre se mettra à jour automatiquement."; Part<Button>("PrimaryButton").Content = "Installation…"; }
      else if (next == InstallStage.Complete) { Part<TextBlock>("Eyebrow").Text = "VOTRE ESPACE EST PRÊT"; Part<TextBlock>("Heading").Text = "Bienvenue\nchez vous."; Part<TextBlock>("Description").Text = "Retrouvez vos agents et vos conversations.\nLa suite se passe dans Oblaro."; Part<TextBlock>("Stage").Text = "Installation terminée"; Part<TextBlock>("Detail").Text = "Oblaro est installé. Connectez-vous à votre compte pour commencer."; Part<Button>("PrimaryButton").Content = "Ouvrir Oblaro   →"; }
      else { Part<TextBlock>("Heading").Text = "L’installation\nn’a pas abouti."; Part<TextBlock>("Stage").Text = "Une vérification est nécessaire"; Part<Button>("PrimaryButton").Content = "Réessayer   →"; }
      // Must run last so that the update-mode texts, percentage and bar override the values set
      // above.
      if (update) SetUpdateText(next, percent);
    }
    /// <summary>
    /// Clears Percentage first and refills it only for Downloading, so the other update-mode stages
    /// show no step counter.
    /// </summary>
    private void SetUpdateText(InstallStage next, double percent) {
      Part<TextBlock>("Eyebrow").Text = "OBLARO ÉVOLUE AVEC VOUS"; Part<TextBlock>("Description").Text = "Vos agents, vos conversations, vos réglages.\nTout reste à sa place."; Part<TextBlock>("VersionLabel").Text = "OBLARO  " + (UpdateVersion ?? PayloadInfo.Version) + "  ·  MISE À JOUR"; Part<TextBlock>("Percentage").Text = "";
      // Downloading clamps the percent to 0–100, so 120 becomes 100 and -5 becomes 0, then mirrors
      // it on the bar and taskbar; Checking sets an indeterminate taskbar state instead.
      if (next == InstallStage.Checking || next == InstallStage.Downloading) { Part<TextBlock>("Heading").Text = "La suite\nse prépare."; Part<TextBlock>("Stage").Text = next == InstallStage.Checking ? "Recherche d’une mise à jour" : "Téléchargement en cours"; Part<TextBlock>("Detail").Text = "Vous pouvez continuer à utiliser Oblaro. L’installation attendra votre accord."; Part<Button>("PrimaryButton").Content = "Téléchargement…"; if (next == InstallStage.Downloading) { progress = Math.Max(0, Math.Min(100, percent)); Part<TextBlock>("Percentage").Text = Math.Floor(progress) + " %"; Part<Border>("Fill").Width = Part<Grid>("Track").ActualWidth * progress / 100; window.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Normal; window.TaskbarItemInfo.ProgressValue = progress / 100; } else window.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate; return; }
      // Fills the bar to the full track width and sets progress to 100, overriding the zero that
      // SetStage set for Ready.
      if (next == InstallStage.Ready) { Part<TextBlock>("Heading").Text = "Du nouveau\nvous attend."; Part<TextBlock>("Stage").Text = "Mise à jour prête à installer"; Part<TextBlock>("Detail").Text = "Enregistrez votre travail avant de continuer. Oblaro va se fermer ; cette fenêtre restera visible pendant l’installation."; Part<Button>("PrimaryButton").Content = "Installer et redémarrer   →"; progress = 100; Part<Border>("Fill").Width = Part<Grid>("Track").ActualWidth; return; }
      // Keeps the bar and button text set by SetStage and only switches the taskbar to
      // indeterminate.
      if (next == InstallStage.Preparing) { Part<TextBlock>("Heading").Text = "Encore\nun instant."; Part<TextBlock>("Stage").Text = "Vérification de sécurité"; Part<TextBlock>("Detail").Text = "Contrôle de l’intégrité du paquet et de sa signature Oblaro Tech SARL. Votre application reste ouverte jusqu’à validation."; window.TaskbarItemInfo.ProgressState = TaskbarItemProgressState.Indeterminate; return; }
      if (next == InstallStage.Installing) { Part<TextBlock>("Heading").Text = "Oblaro\nse renouvelle."; Part<TextBlock>("Detail").Text = "Installation de la nouvelle version. Vos données sont conservées ; Oblaro se rouvrira automatiquement une fois la mise à jour vérifiée."; return; }
      if (next == InstallStage.Complete) { Part<TextBlock>("Heading").Text = "Tout est prêt.\nOn reprend ?"; Part<TextBlock>("Stage").Text = "Mise à jour installée et vérifiée"; Part<TextBlock>("Detail").Text = "La nouvelle version est en place. Retrouvez votre espace Oblaro."; return; }
      // Reached by any stage not handled above, such as Failed.
      Part<TextBlock>("Heading").Text = "La mise à jour\nn’a pas abouti."; Part<TextBlock>("Detail").Text = "L’application reste disponible. Réessayez ou téléchargez Oblaro depuis oblaro.fr.";
    }
    /// <summary>
    /// Sets busy before the first await and clears it in finally, so both guards cover the whole
    /// run, including failures.
    /// </summary>
    private async Task InstallAsync() {
      busy = true;
      SetStage(InstallStage.Preparing, 0);
      // InvalidOperationException messages are written for the user by InstallPackage and shown as
      // they are; any other exception gets a generic message.
      try { installPath = await Task.Run<string>(new Func<string>(InstallWithProgress)); SetStage(InstallStage.Complete, 100); } catch (Exception ex) { SetStage(InstallStage.Failed, 0); Part<TextBlock>("Detail").Text = ex is InvalidOperationException ? ex.Message : "La préparation a échoué. Vérifiez l’espace disponible, puis téléchargez à nouveau l’installeur depuis oblaro.fr."; } finally { busy = false; }
    }
    /// <summary>
    /// Static, so the quiet command-line path can reuse it without a window. The progress callback
    /// receives extraction progress, and installing is called once, just before the package process
    /// starts. Returns the verified executable path, or throws InvalidOperationException with a
    /// user-facing message.
    /// </summary>
    internal static string InstallPackage(Action<double> progress, Action installing) {
      using (Payload package = Payload.Extract(true, progress)) { installing(); Process process = Process.Start(new ProcessStartInfo(package.Path, "/S /currentuser") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = package.Directory }); int code; using (process) { process.WaitForExit(); code = process.ExitCode; } if (code != 0 && code != 3010) throw new InvalidOperationException("L’installation Windows a renvoyé le code " + code + ". Fermez Oblaro puis réessayez."); string installed = FindInstalledApplication(); if (installed == null) throw new InvalidOperationException("La présence de l’application installée n’a pas pu être confirmée."); FileVersionInfo version = FileVersionInfo.GetVersionInfo(installed); if (version.ProductVersion != "0.1.35.0") throw new InvalidOperationException("La version installée ne correspond pas au paquet. Fermez Oblaro puis réessayez."); Payload.VerifyPublisher(installed); return installed; }
    }
    /// <summary>
    /// Uses the registry InstallLocation first, then the default per-user folder. Returns null when
    /// neither folder holds Oblaro.exe.
    /// </summary>
    internal static string FindInstalledApplication() {
      // A missing key leaves location null, which falls through to the default folder.
      using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\a2dbdea2-f51b-596c-9e3a-2fb721f39385")) {
        string location = key == null ? null : key.GetValue("InstallLocation") as string;
        if (!string.IsNullOrEmpty(location)) { string exe = Path.Combine(location, "Oblaro.exe"); if (File.Exists(exe)) return exe; }
      }
      // Fallback path under the per-user LocalApplicationData Programs folder.
      string current = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "oblaro-windows", "Oblaro.exe");
      return File.Exists(current) ? current : null;
    }
    /// <summary>
    /// Runs on a thread-pool thread; Dispatcher.Invoke blocks until the UI thread applies each
    /// stage, so stage changes appear in the order they are reported.
    /// </summary>
    private string InstallWithProgress() { return InstallPackage(delegate(double value) { window.Dispatcher.Invoke(new Action(delegate { SetStage(InstallStage.Preparing, value); })); }, delegate { window.Dispatcher.Invoke(new Action(delegate { SetStage(InstallStage.Installing, 0); })); }); }
    /// <summary>
    /// Preview only closes the window. Otherwise, the installed path is verified again before
    /// launch; a null path or any failure only changes the Detail text and leaves the window open.
    /// </summary>
    private void OpenApplication() { if (preview) { window.Close(); return; } try { if (installPath == null) throw new InvalidOperationException(); Payload.VerifyPublisher(installPath); Process.Start(new ProcessStartInfo(installPath) { UseShellExecute = true }); window.Close(); } catch { Part<TextBlock>("Detail").Text = "L’ouverture automatique a échoué. Vous pouvez ouvrir Oblaro depuis le menu Démarrer."; } }
    /// <summary>
    /// Blocks until the window closes.
    /// </summary>
    public void Run(Application app) { app.Run(window); }
    /// <summary>
    /// Renders each stage off screen without showing the window, adding Downloading first in update
    /// mode. Files are named stage-scale, for example Preparing-150.png.
    /// </summary>
    public void RenderPreviews(string output) {
      Directory.CreateDirectory(output);
      foreach (InstallStage frame in update ? new[] { InstallStage.Downloading, InstallStage.Ready, InstallStage.Preparing, InstallStage.Installing, InstallStage.Complete, InstallStage.Failed } : new[] { InstallStage.Ready, InstallStage.Preparing, InstallStage.Installing, InstallStage.Complete, InstallStage.Failed }) {
        // A fixed 43 % gives the Preparing and Downloading images a partly filled bar.
        SetStage(frame, 43);
        // Stops the sweep and pins it at X = 210 so the Installing image is the same on every run.
        if (frame == InstallStage.Installing) { TranslateTransform transform = (TranslateTransform)Part<Border>("Sweep").RenderTransform; transform.BeginAnimation(TranslateTransform.XProperty, null); transform.X = 210; }
        if (frame == InstallStage.Failed) { Part<TextBlock>("Detail").Text = "La signature du paquet n’a pas pu être validée. Téléchargez l’installeur depuis oblaro.fr."; }
        foreach (double scale in new[] { 1.0, 1.5 }) {
          FrameworkElement root = (FrameworkElement)window.Content;
          // Layout is forced at a fixed 760×540 because the window is never shown; a DPI of
          // 96×scale keeps that layout while producing 1140×810 pixels at 1.5.
          root.Measure(new Size(760, 540));
          root.Arrange(new Rect(0, 0, 760, 540));
          root.UpdateLayout();
          RenderTargetBitmap render = new RenderTargetBitmap((int)(760 * scale), (int)(540 * scale), 96 * scale, 96 * scale, System.Windows.Media.PixelFormats.Pbgra32);
          render.Render(root);
          PngBitmapEncoder encoder = new PngBitmapEncoder();
          encoder.Frames.Add(BitmapFrame.Create(render));
          using (FileStream stream = File.Create(Path.Combine(output, frame + "-" + (int)(100 * scale) + ".png"))) encoder.Save(stream);
        }
      }
    }
  }
}
