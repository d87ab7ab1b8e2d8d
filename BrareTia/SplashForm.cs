/*
 * Shows a borderless, shaped splash window that fades in, reveals its panel area, slides in module
 * images one at a time, and fades out once loading is reported done. Other threads feed it through
 * AddImage, SetProgressText and SplashClose, all under imageLock. A 50 ms UI timer drives a State
 * machine that changes the form opacity, stateOpacity and each image's opacity, then invalidates
 * the two panel areas so Paint redraws them. The window outline is cut from the background image,
 * and the window can be dragged with the mouse. The file also holds a version-info wrapper, a
 * helper that captures and restores a form's position, size and state, and a button-flags enum.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Globalization;
using System.ComponentModel;
using EPO.Framework;
using EPO.Interfaces.WinForms;
using System.Threading;

#endregion
#region Namespace directive

namespace BrareTia {
#endregion
#region Type

/// <summary>
/// The splash form that is shown while the tray application is loading.
/// When done loading close it by calling SplashClose().
/// </summary>
public class SplashForm : System.Windows.Forms.Form {

  /// <summary>
  /// Stages the timer walks through in order, with optional timed waits between them; Finished
  /// makes the next tick close the form.
  /// </summary>
  public enum State {
    FadingIn,
    FadingPulseYourBusinessIn,
    FadingPulseYourBusinessOut,
    FadingImagesIn,
    Showing,
    FadingOut,
    Finished
  }

  #region private fields
  
  private System.ComponentModel.IContainer components;
  
  /// <summary>
  /// Parallel arrays: opacity[i] is the fade progress (0 to 1) of modules[i]. AddImage puts new
  /// entries at index 0, so higher indices hold older images.
  /// </summary>
  private ModuleInfo[] modules = new ModuleInfo[0];
  private double[] opacity = new double[0];
  /// <summary>
  /// Reset on each tick and read by WaitForPreviousImageToShow on other threads, so it is only
  /// touched under imageLock.
  /// </summary>
  private bool allImagesCompletelyShown = true;
  private string progressText = null;
  private bool finishedLoading = false;
  /// <summary>
  /// Set by other threads and consumed by timer_Tick, which copies it into its local flag and
  /// clears it.
  /// </summary>
  private bool shouldInvalidate = false;
  /// <summary>
  /// Drives the panel reveal in the FadingPulseYourBusiness states and caps image opacity in the
  /// later states.
  /// </summary>
  private double stateOpacity = 0;
  
  /// <summary>
  /// When true, timer_Tick counts waitNextStateCountDown down one per tick and then switches
  /// currentState to waitNextState.
  /// </summary>
  private bool inWaitState = false;
  private State currentState = State.FadingIn;
  private State waitNextState;
  private int waitNextStateCountDown;
  private System.Windows.Forms.Panel panelLabelPosition;
  private System.Windows.Forms.Timer timer;
  private System.Windows.Forms.Label labelVersionRevision;
  private System.Windows.Forms.Label labelVersionNumber;
  private bool dragging = false;
  internal static int prevIdx;
  private Point previousDragPos = Point.Empty;
  private System.Windows.Forms.Panel panelProgressText;
  private System.Windows.Forms.Label labelSpecialVersionInfo;
  /// <summary>
  /// Guards modules, opacity, progressText, the state fields and the flags shared between the UI
  /// thread and loader threads.
  /// </summary>
  private readonly object imageLock = new object();

  #endregion

  public SplashForm() {
    InitializeComponent();
    
    // All painting happens in WM_PAINT with double buffering, so the frequent panel invalidations
    // during fades do not flicker.
    SetStyle(ControlStyles.AllPaintingInWmPaint, true);
    SetStyle(ControlStyles.ResizeRedraw, true);
    SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
    AutoScaleMode = AutoScaleMode.None;
  }

#region Windows Forms Designer generated code

  protected override void Dispose(bool disposing) {
    if (disposing) {
      if (components != null) {
        components.Dispose();
      }
    }
    base.Dispose(disposing);
  }

  private void InitializeComponent() {
    this.components = new System.ComponentModel.Container();
    System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(SplashForm));
    this.panelLabelPosition = new System.Windows.Forms.Panel();
    this.labelVersionRevision = new System.Windows.Forms.Label();
    this.timer = new System.Windows.Forms.Timer(this.components);
    this.labelSpecialVersionInfo = new System.Windows.Forms.Label();
    this.labelVersionNumber = new System.Windows.Forms.Label();
    this.panelProgressText = new System.Windows.Forms.Panel();
    this.SuspendLayout();
    // 
    // panelLabelPosition
    // 
    this.panelLabelPosition.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
    this.panelLabelPosition.Location = new System.Drawing.Point(28, 233);
    this.panelLabelPosition.Name = "panelLabelPosition";
    this.panelLabelPosition.Size = new System.Drawing.Size(344, 32);
    this.panelLabelPosition.TabIndex = 0;
    this.panelLabelPosition.Visible = false;
    // 
    // labelVersionRevision
    // 
    this.labelVersionRevision.BackColor = System.Drawing.Color.Transparent;
    this.labelVersionRevision.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
    this.labelVersionRevision.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
    this.labelVersionRevision.Location = new System.Drawing.Point(272, 192);
    this.labelVersionRevision.Name = "labelVersionRevision";
    this.labelVersionRevision.Size = new System.Drawing.Size(120, 32);
    this.labelVersionRevision.TabIndex = 1;
    this.labelVersionRevision.Text = "build 5435";
    this.labelVersionRevision.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
    this.labelVersionRevision.MouseDown += new System.Windows.Forms.MouseEventHandler(this.SplashForm_MouseDown);
    this.labelVersionRevision.MouseUp += new System.Windows.Forms.MouseEventHandler(this.SplashForm_MouseUp);
    this.labelVersionRevision.MouseLeave += new System.EventHandler(this.SplashForm_MouseLeave);
    this.labelVersionRevision.MouseMove += new System.Windows.Forms.MouseEventHandler(this.SplashForm_MouseMove);
    // 
    // timer
    // 
    this.timer.Enabled = true;
    this.timer.Interval = 50;
    this.timer.Tick += new System.EventHandler(this.timer_Tick);
    // 
    // labelSpecialVersionInfo
    // 
    this.labelSpecialVersionInfo.BackColor = System.Drawing.Color.Transparent;
    this.labelSpecialVersionInfo.Font = new System.Drawing.Font("Comic Sans MS", 36F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
    this.labelSpecialVersionInfo.ForeColor = System.Drawing.Color.Black;
    this.labelSpecialVersionInfo.Location = new System.Drawing.Point(198, 96);
    this.labelSpecialVersionInfo.Name = "labelSpecialVersionInfo";
    this.labelSpecialVersionInfo.Size = new System.Drawing.Size(184, 40);
    this.labelSpecialVersionInfo.TabIndex = 2;
    this.labelSpecialVersionInfo.Text = "Beta";
    this.labelSpecialVersionInfo.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
    this.labelSpecialVersionInfo.MouseDown += new System.Windows.Forms.MouseEventHandler(this.SplashForm_MouseDown);
    this.labelSpecialVersionInfo.MouseUp += new System.Windows.Forms.MouseEventHandler(this.SplashForm_MouseUp);
    this.labelSpecialVersionInfo.MouseLeave += new System.EventHandler(this.SplashForm_MouseLeave);
    this.labelSpecialVersionInfo.MouseMove += new System.Windows.Forms.MouseEventHandler(this.SplashForm_MouseMove);
    // 
    // labelVersionNumber
    // 
    this.labelVersionNumber.BackColor = System.Drawing.Color.Transparent;
    this.labelVersionNumber.Font = new System.Drawing.Font("Comic Sans MS", 20.25F, System.Drawing.FontStyle.Italic, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
    this.labelVersionNumber.ForeColor = System.Drawing.Color.Black;
    this.labelVersionNumber.Location = new System.Drawing.Point(280, 120);
    this.labelVersionNumber.Name = "labelVersionNumber";
    this.labelVersionNumber.Size = new System.Drawing.Size(112, 72);
    this.labelVersionNumber.TabIndex = 3;
    this.labelVersionNumber.Text = "5.0";
    this.labelVersionNumber.TextAlign = System.Drawing.ContentAlignment.BottomRight;
    this.labelVersionNumber.MouseDown += new System.Windows.Forms.MouseEventHandler(this.SplashForm_MouseDown);
    this.labelVersionNumber.MouseUp += new System.Windows.Forms.MouseEventHandler(this.SplashForm_MouseUp);
    this.labelVersionNumber.MouseLeave += new System.EventHandler(this.SplashForm_MouseLeave);
    this.labelVersionNumber.MouseMove += new System.Windows.Forms.MouseEventHandler(this.SplashForm_MouseMove);
    // 
    // panelProgressText
    // 
    this.panelProgressText.Anchor = ((System.Windows.Forms.AnchorStyles) (((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
    this.panelProgressText.Location = new System.Drawing.Point(30, 264);
    this.panelProgressText.Name = "panelProgressText";
    this.panelProgressText.Size = new System.Drawing.Size(340, 18);
    this.panelProgressText.TabIndex = 4;
    this.panelProgressText.Visible = false;
    // 
    // SplashForm
    // 
    this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
    this.BackgroundImage = ((System.Drawing.Image) (resources.GetObject("$this.BackgroundImage")));
    this.ClientSize = new System.Drawing.Size(400, 296);
    this.ControlBox = false;
    this.Controls.Add(this.panelProgressText);
    this.Controls.Add(this.labelSpecialVersionInfo);
    this.Controls.Add(this.labelVersionNumber);
    this.Controls.Add(this.labelVersionRevision);
    this.Controls.Add(this.panelLabelPosition);
    this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
    this.Icon = ((System.Drawing.Icon) (resources.GetObject("$this.Icon")));
    this.KeyPreview = true;
    this.MaximizeBox = false;
    this.MinimizeBox = false;
    this.Name = "SplashForm";
    this.Opacity = 0;
    this.ShowInTaskbar = false;
    this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
    this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
    this.Text = "Loading application...";
    this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.SplashForm_KeyDown);
    this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.SplashForm_MouseDown);
    this.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.SplashForm_KeyPress);
    this.Load += new System.EventHandler(this.SplashForm_Load);
    this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.SplashForm_MouseUp);
    this.KeyUp += new System.Windows.Forms.KeyEventHandler(this.SplashForm_KeyUp);
    this.VisibleChanged += new System.EventHandler(this.SplashForm_VisibleChanged);
    this.Paint += new System.Windows.Forms.PaintEventHandler(this.SplashForm_Paint);
    this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.SplashForm_MouseMove);
    this.MouseLeave += new System.EventHandler(this.SplashForm_MouseLeave);
    this.BackgroundImageChanged += new System.EventHandler(this.SplashForm_BackgroundImageChanged);
    this.ResumeLayout(false);
  }
#endregion

  /// <summary>
  /// Builds a region outline from the pixels that differ from colorTransparent, one 1-pixel-high
  /// rectangle per run of such pixels in each row. For example, a row T O O T O yields rectangles
  /// at column 1 (width 2) and column 4 (width 1). Passing Color.Transparent makes the top-left
  /// pixel the key color.
  /// </summary>
  private static GraphicsPath CalculateControlGraphicsPath(Color colorTransparent, Bitmap bitmap) {  
    GraphicsPath path = new GraphicsPath();   
    int colOpaquePixel = 0;   
    if (colorTransparent == Color.Transparent) {
      colorTransparent = bitmap.GetPixel(0, 0);   
    }
    for (int row = 0;  row < bitmap.Height;  row++) {
      colOpaquePixel = 0;    
      for (int col = 0;  col < bitmap.Width; col++) {
        // GetPixel is called once per pixel, so the cost grows with image area.
        if (bitmap.GetPixel(col, row) != colorTransparent)   {
          colOpaquePixel = col; 
          
          // Found an opaque pixel, now go to the end of the
          // opaque part of the scanline.
          int colNext = colOpaquePixel;    

          for (; colNext < bitmap.Width; colNext++) {
            if (bitmap.GetPixel(colNext, row) == colorTransparent) { 
              break;
            }
          }

          path.AddRectangle(new Rectangle(colOpaquePixel, row, colNext - colOpaquePixel, 1));

          // Set the column back to the last pixel we just read.
          col = colNext;   
        }
      }
    }
    return path;
  }

  /// <summary>
  /// Draws the background image onto a transparent 32-bit bitmap and clips the window to the
  /// non-key-colored area. Passing Color.Transparent on to CalculateControlGraphicsPath makes that
  /// area depend on the image's top-left pixel color.
  /// </summary>
  private void UpdateTransparencyRegion() {
    // Create a new region for the transparency.
    Region oldRegion = Region;
    Color backColor = Color.Transparent;
    if (BackgroundImage != null) {
      using (Bitmap bitmap = new Bitmap(BackgroundImage.Width, BackgroundImage.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb)) {
        using (Graphics gBitmap = Graphics.FromImage(bitmap)) {
          using (Brush fillWithTransparentColor = new SolidBrush(backColor)) {
            gBitmap.FillRectangle(fillWithTransparentColor, 0, 0, bitmap.Width, bitmap.Height);
          }
          gBitmap.DrawImageUnscaled(BackgroundImage, 0, 0);
        }
        using (GraphicsPath path = CalculateControlGraphicsPath(backColor, bitmap)) {
          Region = new Region(path);
        }
      }
    } else {
      Region = null;
    }
    // The previous region is disposed only after the new one is assigned, so the form never holds
    // a disposed region.
    if (oldRegion != null) {
      oldRegion.Dispose();
    }
  }

  private void SplashForm_BackgroundImageChanged(object sender, EventArgs e) {
    UpdateTransparencyRegion();
  }

  /// <summary>
  /// Shared by the form and its labels. Screen coordinates from Cursor.Position are used instead of
  /// e.Location, so the drag stays consistent whichever control raised the event.
  /// </summary>
  private void SplashForm_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e) {
    dragging = true;
    previousDragPos = Cursor.Position;
    ((Control)sender).Capture = true;
  }

  /// <summary>
  /// Moves the window by the cursor's screen offset since the last call and ignores zero moves;
  /// only the location is changed.
  /// </summary>
  private void DragTo(Point cursorPos) {
    int deltax = cursorPos.X - previousDragPos.X;
    int deltay = cursorPos.Y - previousDragPos.Y;
    if (deltax != 0 || deltay != 0) {
      previousDragPos = cursorPos;
      SetBounds(Left + deltax, Top + deltay, Width, Height, BoundsSpecified.Location);
    }
  }

  private void SplashForm_MouseMove(object sender, System.Windows.Forms.MouseEventArgs e) {
    if (dragging) {
      DragTo(Cursor.Position);
      ((Control)sender).Capture = true;
    }
  }

  private void SplashForm_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e) {
    if (dragging) {
      DragTo(Cursor.Position);
      ((Control)sender).Capture = false;
      dragging = false;
    }
  }

  /// <summary>
  /// Losing the mouse ends the drag, so the window stops following the cursor.
  /// </summary>
  private void SplashForm_MouseLeave(object sender, EventArgs e) {
    if (dragging) {
      dragging = false;
      ((Control)sender).Capture = false;
    }
  }

  public bool HasSplashClosed {
    get {
      return currentState == State.Finished;
    }
  }
  
  /// <summary>
  /// Sets the progress text shown on the splash screen.
  /// </summary>
  /// <param name="text"></param>
  public void SetProgressText(string text) {
    // The text is drawn on the next tick's invalidate, not immediately, since this may run off the
    // UI thread.
    lock (imageLock) {
      progressText = text;
      shouldInvalidate = true;
    }
  }

  /// <summary>
  /// Wait until all images have been shown.
  /// </summary>
  public void WaitForPreviousImageToShow() {
    for (;;) {
      lock (imageLock) {
        if (allImagesCompletelyShown || currentState==State.Finished) {
          return;
        }
      }
      Thread.Sleep(10);
    }
  }
  
  /// <summary>
  /// Adds a module information image to the splash screen.
  /// </summary>
  /// <param name="moduleInfo"></param>
  public void AddImage(ModuleInfo moduleInfo) {
    lock (imageLock) {
      // Builds new arrays instead of mutating the old ones, so Paint's snapshot of modules stays
      // consistent. The newest image goes to index 0 with opacity 0.
      ModuleInfo[] newModules = new ModuleInfo[modules.Length + 1];
      double[] newOpacity = new double[opacity.Length + 1];
      modules.CopyTo(newModules, 1);
      opacity.CopyTo(newOpacity, 1);
      newModules[0] = moduleInfo;
      newOpacity[0] = 0;
      modules = newModules;
      opacity = newOpacity;
      shouldInvalidate = true;
      allImagesCompletelyShown = false;
    }
  }

  /// <summary>
  /// Close the SplashForm
  /// </summary>
  public void SplashClose(bool instant) {
    // Instant close jumps straight to Finished and cancels any pending wait, so the next tick
    // calls Close. Otherwise only finishedLoading is set, and the Showing state (or the no-module
    // path) starts the fade-out.
    lock (imageLock) {
      if (instant) {
        currentState = State.Finished;
        inWaitState = false;
      } else {
        finishedLoading = true;
      }
    }
  }
  
  /// <summary>
  /// Schedules nextState after ms milliseconds in whole ticks using integer division: 1500 gives 30
  /// ticks, 250 gives 5, and anything under 50 (including 0) switches at once. It does nothing once
  /// Finished, so a pending transition cannot revive a closed splash.
  /// </summary>
  private void SetNextState(State nextState, int ms) {
    lock (imageLock) {
      if (currentState == State.Finished) {
        return;
      }
      waitNextState = nextState;
      waitNextStateCountDown = ms / timer.Interval;
      inWaitState = waitNextStateCountDown > 0;
      if (!inWaitState) {
        currentState = nextState;
      }
    }
  }

  private void timer_Tick(object sender, EventArgs e) {
    // This local shadows the field of the same name; the finally block uses it to decide whether
    // to repaint the panels.
    bool shouldInvalidate = false;
    try {
      switch (currentState) {
      case State.FadingIn:
      case State.FadingPulseYourBusinessIn:
      case State.FadingPulseYourBusinessOut:
        lock (imageLock) {
          allImagesCompletelyShown = false;
        }
        break;
      default:
        lock (imageLock) {
          allImagesCompletelyShown = true;
          if (this.shouldInvalidate) {
            shouldInvalidate = true;
            this.shouldInvalidate = false;
          }
          // Advances only the highest-index (oldest) image still below 1 by 0.15 per tick, so
          // images appear one after another. One image takes 7 ticks (0.15, 0.30, ... 0.90, then
          // 1.05 clamped to 1), about 350 ms.
          for (int i = opacity.Length-1; i >= 0; --i) {
            double o = opacity[i];
            if (o < 1) {
              allImagesCompletelyShown = false;
              o += .15;
              if (o >= 0.99) {
                o = 1;
              }
              opacity[i] = o;
              shouldInvalidate = true;
              break;
            }
          }
        }
        break;
      }
      if (inWaitState) {
        // While waiting, the tick returns before the state switch, so form and stateOpacity fades
        // pause, but image opacities above still advance and the finally block still repaints.
        if (--waitNextStateCountDown > 0) {
          return;
        }
        lock (imageLock) {
          waitNextStateCountDown = 0;
          // Rechecked under the lock because SplashClose(true) may have cleared the wait from
          // another thread after the countdown check.
          if (inWaitState) {
            currentState = waitNextState;
          }
          inWaitState = false;
        }
      }
      switch (currentState) {
      case State.FadingIn:
        // The form fades in only once shown. At 0.08 per tick it reaches 1 after 13 ticks, about
        // 650 ms.
        if (Visible) {
          double o = Opacity;
          o += .08;
          if (o >= 1) {
            o = 1;
            SetNextState(State.FadingPulseYourBusinessIn, 0);
            stateOpacity = 0;
          }
          Opacity = o;
        }
        break;
      case State.FadingPulseYourBusinessIn:
        stateOpacity += .08;
        shouldInvalidate = true;
        if (stateOpacity >= 1) {
          stateOpacity = 1;
          // With no modules the panel stays revealed. This break leaves the switch without
          // scheduling FadingPulseYourBusinessOut, and the form fades out 1.5 s after loading
          // finishes.
          lock (imageLock) {
            // empty modules means we shouldn't fade PYB/
            if (modules.Length == 0) {
              if (finishedLoading) {
                SetNextState(State.FadingOut, 1500);
              }
              break;
            }
          }
          // Holds the revealed panel for 250 ms (5 ticks), then darkens it again before the images
          // fade in.
          SetNextState(State.FadingPulseYourBusinessOut, 250);
        }
        break;
      case State.FadingPulseYourBusinessOut:
        stateOpacity -= .08;
        if (stateOpacity <= 0) {
          stateOpacity = 0;
          SetNextState(State.FadingImagesIn, 0);
        }
        shouldInvalidate = true;
        break;
      case State.FadingImagesIn:
        stateOpacity += .08;
        if (stateOpacity >= 1) {
          stateOpacity = 1;
          SetNextState(State.Showing, 500);
        }
        shouldInvalidate = true;
        break;
      case State.Showing:
        stateOpacity = 1;
        // Both conditions come from other threads or the first switch of this tick. Fade-out
        // starts 500 ms after the last image is complete and loading is done.
        if (finishedLoading && allImagesCompletelyShown) {
          SetNextState(State.FadingOut, 500);
        }
        shouldInvalidate = true;
        break;
      case State.FadingOut:
        // Mirrors FadingIn downward; at 0 the Finished state closes the form on the following
        // tick.
        double formOpacity = Opacity;
        formOpacity -= .08;
        if (formOpacity <= 0) {
          formOpacity = 0;
          SetNextState(State.Finished, 0);
        }
        Opacity = formOpacity;
        break;
      case State.Finished:
      default:
        Close();
        // The timer is stopped after Close so no further ticks touch the closed form.
        timer.Enabled = false;
        break;
      }
    } finally {
      if (shouldInvalidate) {
        InvalidateImagesRegion();
      }
    }
  }

  private void InvalidateImagesRegion() {
    try {
      // Only the two panel areas are repainted; the rest of the window shows the static
      // background.
      Invalidate(panelLabelPosition.Bounds);
      Invalidate(panelProgressText.Bounds);
    } catch {
      // can throw if handle is being destroyed by another thread
    }
  }

  /// <summary>
  /// Copies the image references under the lock, then paints according to currentState. The panels
  /// start solid black; in the FadingPulseYourBusiness states the black fades out as stateOpacity
  /// rises, and in later states it shows the progress text and the sliding images.
  /// </summary>
  private void SplashForm_Paint(object sender, System.Windows.Forms.PaintEventArgs e) {
    try {
      Image[] images;
      Rectangle imageRectangle = panelLabelPosition.Bounds;
      Rectangle progressRectangle = panelProgressText.Bounds;
      lock (imageLock) {
        images = new Image[modules.Length];
        for (int i = 0; i < images.Length; ++i) {
          images[i] = modules[i].Image;
        }
      }
      Color backColor = Color.Black;
      e.Graphics.SmoothingMode = SmoothingMode.HighQuality;
      switch (currentState) {
      case State.FadingIn:
        using (Brush brushFillImageRect = new SolidBrush(backColor)) {
          {
            e.Graphics.FillRectangle(brushFillImageRect, imageRectangle);
            e.Graphics.FillRectangle(brushFillImageRect, progressRectangle);
          }
        }
        break;
      case State.FadingPulseYourBusinessIn:
      case State.FadingPulseYourBusinessOut:
        // Alpha is 255 minus 255 times stateOpacity, so at stateOpacity 0.5 the black is about
        // half transparent (alpha 128) and the background image shows through.
        using (Brush brushFillImageRect = new SolidBrush(Color.FromArgb(255 - (int)(255 * stateOpacity), backColor))) {
          e.Graphics.FillRectangle(brushFillImageRect, imageRectangle);
          e.Graphics.FillRectangle(brushFillImageRect, progressRectangle);
        }
        break;
      case State.Finished:
      default:
        using (Brush brushFillImageRect = new SolidBrush(backColor)) {
          e.Graphics.FillRectangle(brushFillImageRect, imageRectangle);
          e.Graphics.FillRectangle(brushFillImageRect, progressRectangle);
        }
        // The text is drawn in white at the bottom-left of its panel, without wrapping and clipped
        // to the panel.
        if (progressText!=null && progressText!="") {
          using (StringFormat sf = new StringFormat()) {
            sf.LineAlignment = StringAlignment.Far;
            sf.Alignment = StringAlignment.Near;
            e.Graphics.SetClip(progressRectangle);
            sf.FormatFlags = StringFormatFlags.NoWrap;
            e.Graphics.DrawString(progressText, this.Font, Brushes.White, progressRectangle, sf);
          }
        }
        lock (imageLock) {
          if (images.Length > 0) {
            // Skips fully shown images from the oldest end and stops at the image still fading, or
            // at 0. Indices above startIndex are complete; indices below have not started and are
            // not drawn.
            int startIndex = images.Length - 1;
            while (startIndex > 0) {
              if (opacity[startIndex] < 0.99) {
                break;
              }
              --startIndex;
            }
            // The fading image starts off the left edge by up to its own width and slides in as
            // opacity goes from 0.5 to 1. For example, at opacity 0.75 it is shifted left by half
            // its width.
            float totalWidth = (float)(images[startIndex].Width * 2 * (1.0 - opacity[startIndex]));
            totalWidth = Math.Min(images[startIndex].Width, totalWidth);
            float totalWidthDelta = -totalWidth;
            float[][] colorMatrixElements = { 
                new float[] {1,0,0,0,0},
                new float[] {0,1,0,0,0},
                new float[] {0,0,1,0,0},
                new float[] {0,0,0,.8f,0},
                new float[] {0,0,0,0,1}
          };
            ColorMatrix colorMatrix = new ColorMatrix(colorMatrixElements);
            e.Graphics.SetClip(imageRectangle);
            for (int i = startIndex; i < images.Length; ++i) {
              // max out with the stateOpacity!
              double o = Math.Min(opacity[i], stateOpacity);
              if (i == startIndex) {
                // Maps the leading image's opacity 0.5 to 1 onto 0 to 1. For example, 0.75 becomes
                // 0.5, and anything up to 0.5 is not drawn.
                o -= 0.5;
                if (o < 0) {
                  o = 0;
                } else {
                  o *= 2;
                }
              }
              float x = totalWidthDelta + imageRectangle.Left;
              // Drawing stops at the first image that starts past the panel's right edge; the clip
              // hides partial overflow.
              if (x > imageRectangle.Right) {
                break;
              }
              int h = images[i].Height;
              RectangleF rect = new RectangleF(x, imageRectangle.Top + (imageRectangle.Height - h) / 2, images[i].Width, h);
              if (o <= 0) {
                // don't show - beyond opacity
              } else if (o >= 1) {
                e.Graphics.DrawImage(images[i], rect);
              } else {
                // Alpha is scaled through the color matrix's alpha entry, so partly faded images
                // are drawn translucent.
                colorMatrix.Matrix33 = (float)o;
                using (ImageAttributes imageAttribute = new ImageAttributes()) {
                  imageAttribute.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);
                  e.Graphics.DrawImage(images[i], Rectangle.Round(rect), 0f, 0f, rect.Width, rect.Height, GraphicsUnit.Pixel, imageAttribute);
                }
              }
              // Each following (older) image is placed one width plus a 10% gap to the right.
              totalWidthDelta += rect.Width * 1.1f;
            }
          }
        }
        break;
      }
    } catch {
      // recover from crashes. GUI seems to be fragile sometimes.
      try { 
        if (this.IsHandleCreated) {
          // A failed paint requests a full repaint, as long as the window handle still exists.
          Invalidate(); 
        }
      } catch {}
    }
  }

  private void SplashForm_Load(object sender, System.EventArgs e) {
    EPOApp.Localize(this);
    labelVersionNumber.Text = VersionInformation.VersionString;

    // The revision is inserted into the txtRevisionFormat string using invariant culture.
    labelVersionRevision.Text = string.Format(CultureInfo.InvariantCulture, txtRevisionFormat, VersionInformation.Revision);

    // SpecialVersionInfo is null for non-beta builds, which hides the label.
    labelSpecialVersionInfo.Visible = VersionInformation.SpecialVersionInfo != null;
    labelSpecialVersionInfo.Text = VersionInformation.SpecialVersionInfo;

    UpdateTransparencyRegion();
    // The region is computed before resizing, so the window takes the background image's exact
    // size and shape.
    if (BackgroundImage != null) {
      // Resize the form to equal the dimensions of the BackgroundImage.
      SetBounds(Left, Top, BackgroundImage.Width, BackgroundImage.Height, BoundsSpecified.Size);
    }
  }

  [Localize]
  private string txtRevisionFormat = "txtRevisionFormat";

  /// <summary>
  /// All key events are swallowed; only Escape after loading has finished closes the splash, and it
  /// does so instantly, without the fade-out.
  /// </summary>
  private void SplashForm_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e) {
    if (finishedLoading && e.KeyCode == Keys.Escape) {
      SplashClose(true);
    }
    e.Handled = true;
  }
  private void SplashForm_KeyPress(object sender, System.Windows.Forms.KeyPressEventArgs e) {
    e.Handled = true;
  }
  private void SplashForm_KeyUp(object sender, System.Windows.Forms.KeyEventArgs e) {
    e.Handled = true;
  }
  
  private void SplashForm_VisibleChanged(object sender, System.EventArgs e) {
    // The timer runs only while the form is visible and not finished, so a hidden splash does not
    // advance its states.
    timer.Enabled = Visible && currentState != State.Finished;
  }
}

#endregion
#region Type

/// <summary>
/// Static-only wrapper over SubversionInfo for the splash labels; the private constructor prevents
/// instances.
/// </summary>
public sealed class VersionInformation {
  private VersionInformation() {
  }

  public static string Revision {
    get {
      return SubversionInfo.WCRevision;
    }
  }

  public static string VersionString {
    get {
      // ToString(2) keeps only major and minor, for example "5.0".
      return SubversionInfo.Version.ToString(2);
    }
  }

  public static string SpecialVersionInfo {
    get {
      return SubversionInfo.IsBeta ? "Beta" : null;
    }
  }

  public static string SiteUrl {
    get {
      return "http://www.vendor-site.example";
    }
  }
}

#endregion
#region Type

/// <summary>
/// Class used to save and restore values of a window (position, size and state)
/// </summary>
[EPO.Framework.Objects.ShortTypeName("WindowPlacement")]
public class WindowPlacement {
  /// <summary>
  /// Captures a form's restored bounds and window state and applies them back, selectively, through
  /// Restore.
  /// </summary>
  public WindowPlacement() {
  }

  [System.Runtime.InteropServices.DllImport("user32")]
  private static extern int GetWindowPlacement(IntPtr hwnd, ref WINDOWPLACEMENT lpwndpl);

  // user32 is absent under Mono: there the form's own bounds and state stand in
  private static bool TryGetWindowPlacement(Form form, ref WINDOWPLACEMENT windowPlacement) {
    // The length field must hold the struct size before the call, as GetWindowPlacement requires.
    // A zero return or any exception counts as failure.
    windowPlacement.length = System.Runtime.InteropServices.Marshal.SizeOf(windowPlacement);
    try {
      return GetWindowPlacement(form.Handle, ref windowPlacement) != 0;
    } catch (Exception) {
      return false;
    }
  }

  /// <summary>
  /// Bit flags for Restore: Both is 3 (Location and Size) and All is 7.
  /// </summary>
  [Flags]
  public enum Flag {
    Location = 1,
    Size = 2,
    Both = Location | Size,
    State = 4,
    All = Location | Size | State,
  }

  /// <summary>
  /// Field order matches the Win32 WINDOWPLACEMENT layout that is marshalled to GetWindowPlacement,
  /// so fields must not be reordered.
  /// </summary>
  struct WINDOWPLACEMENT {
    public struct POINT {
      public int X;
      public int Y;
      public POINT(int x, int y) {
        X = x;
        Y = y;
      }
    }
    public struct RECT {
      public int Left;
      public int Top;
      public int Right;
      public int Bottom;
      public RECT(int l, int t, int r, int b) {
        Left = l;
        Top = t;
        Right = r;
        Bottom = b;
      }
    }
    public int length;
    public int flags;
    public int showCmd;
    public POINT ptMinPosition;
    public POINT ptMaxPosition;
    public RECT rcNormalPosition;
  };
  
  /// <summary>
  /// Returns null for a null form. Otherwise it records the normal (restored) bounds even when the
  /// form is minimized or maximized, along with the current WindowState.
  /// </summary>
  public static WindowPlacement Create(Form form) {
    if (form==null) {
      return null;
    }
    WindowPlacement result = new WindowPlacement();
    WINDOWPLACEMENT windowPlacement = new WINDOWPLACEMENT();
    if (!TryGetWindowPlacement(form, ref windowPlacement)) {
      Rectangle bounds = form.WindowState == FormWindowState.Normal ? form.Bounds : form.RestoreBounds;
      windowPlacement.rcNormalPosition = new WINDOWPLACEMENT.RECT(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom);
    }
    int left = windowPlacement.rcNormalPosition.Left;
    int top = windowPlacement.rcNormalPosition.Top;
    // rcNormalPosition holds right and bottom edges, so width and height are differences. Zero or
    // negative sizes leave NormalBounds as Rectangle.Empty.
    int width = windowPlacement.rcNormalPosition.Right-left;
    int height = windowPlacement.rcNormalPosition.Bottom - top;
    if (width > 0 && height > 0) {
      result.NormalBounds = new Rectangle(left, top, width, height);
    }
    result.WindowState = form.WindowState;

    return result;
  }

  private Rectangle normalBounds = Rectangle.Empty;
  [EPO.Framework.Objects.FieldAttribute]
  public Rectangle NormalBounds {
    get {
      return normalBounds;
    }
    set {
      normalBounds = value;
    }
  }

  private FormWindowState windowState = FormWindowState.Normal;
  [EPO.Framework.Objects.FieldAttribute]
  public FormWindowState WindowState {
    get {
      return windowState;
    }
    set {
      windowState = value;
    }
  }

  /// <summary>
  /// Restores a forms layout from the stored values
  /// </summary>
  /// <param name="form"></param>
  public void Restore(Form form) {
    Restore(form, Flag.All);
  }

  /// <summary>
  /// Restores a forms layout from the stored values
  /// </summary>
  /// <param name="form"></param>
  /// <param name="flags">Which pieces to restore</param>
  public void Restore(Form form, Flag flags) {
    if (form==null) {
      return;
    }
    if ((flags & Flag.Location)!= 0) {
      if (NormalBounds!=Rectangle.Empty) {
        foreach (Screen screen in Screen.AllScreens) {
          // The location is restored only if its top-left point lies on a connected screen, so a
          // window saved on a removed monitor keeps its current position.
          if (screen.Bounds.Contains(NormalBounds.Location)) {
            form.Location = NormalBounds.Location;
            if (!form.Visible && !form.IsHandleCreated) {
              // Before the form has a handle, StartPosition is switched to Manual so startup
              // positioning does not override the restored location.
              form.StartPosition = FormStartPosition.Manual;
            }
            break;
          }
        }
      }
    }
    if ((flags & Flag.Size) != 0) {
      // Sizes of 10 pixels or less in either dimension are ignored.
      if (NormalBounds.Size.Width > 10 && NormalBounds.Size.Height>10) {
        form.Size = NormalBounds.Size;
      }
    }
    if ((flags & Flag.State) != 0) {
      if (form.IsHandleCreated) {
        WINDOWPLACEMENT currentWindowPlacement = new WINDOWPLACEMENT();
        if (!TryGetWindowPlacement(form, ref currentWindowPlacement)) {
          // Without user32 the form's own state stands in: 1 (SW_SHOWNORMAL) for Normal, otherwise
          // 0, so a minimized or maximized form keeps its state.
          currentWindowPlacement.showCmd = form.WindowState == FormWindowState.Normal ? 1 : 0;
        }
        // Only change the state of a window that is shown normally.
        if (currentWindowPlacement.showCmd != 1) {
          return;
        }
      }
      form.WindowState = WindowState;
    }
  }
}

#endregion
#region Type

/// <summary>
/// Bit flags that can be combined, for example Ignore | OK is 6. Default is the same value as None
/// (0).
/// </summary>
[Flags]
public enum ExceptionButtons {
  Default = None,
  None = 0,
  ExitApplication = 0x0001,
  Ignore = 0x0002,
  OK = 0x0004,
}

#endregion

#region Namespace directive

}

#endregion
