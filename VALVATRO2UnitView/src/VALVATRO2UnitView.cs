using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.Text;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CommonLibrary;
using ConfigAccess;

//
// ActiveX Control Interface Class: VALVATRO2PlateControl
//   This class defines the ActiveX control's GUID and the name of the
//   exposed interface.
//

/// <summary>
/// Class providing user interface for the open and closed well groups on the
/// VALVATRO2 plate.
/// </summary>
///
/// <remarks>
/// <para> Both automation command classes and the VALVATRO 2 App UI will create a
/// a Unit view that programs can manipulate to do the following: Select Plate
/// Type, set the open well groups, set animation on valve, set animation on
/// fluid flow.
/// </para>
/// </remarks>
[ClassInterface(ClassInterfaceType.None)]
[Guid("B5BE6EF0-ACC8-4833-B586-7B808EDF287D")]
public class VALVATRO2UnitView : UserControl, AxUnitView
{
  /// <summary>
  /// The total number of on/off state valves on the VALVATRO 2 chip.
  /// </summary>
  private const int VALVE_COUNT = 8;
  /// <summary>
  /// The valve state character for closed well groups.
  /// </summary>
  private const char VALVE_CLOSED = '0';
  /// <summary>
  /// The valve state character for open well groups in the X direction.
  /// </summary>
  private const char VALVE_OPEN_X = 'X';
  /// <summary>
  /// The valve state character for open well groups in the Y direction.
  /// </summary>
  private const char VALVE_OPEN_Y = 'Y';

  //
  //ALL controls must have this function defined with these exact attributes.
  // The first specifies to Register for COM InterOp, and the second is our function to do registry work
  //

  /// <summary>
  /// ComRegisterFunction method.  This method is the COM Registration method,
  /// inserting version specific information into the windows Registry.
  /// </summary>
  [EditorBrowsable(EditorBrowsableState.Never)]
  [ComRegisterFunction]
  public static void Register(Type t)
  {
    try
    {
      ActiveXCtrlHelper.RegasmRegisterControl(t);
    }
    catch (Exception e)
    {
      Console.WriteLine(e.Message);
      // throw without an argument keeps the original stack trace, so regasm reports the failure.
      throw;
    } //Catch and rethrow any exceptions so the user can see the error.
  }

  [EditorBrowsable(EditorBrowsableState.Never)]
  [ComUnregisterFunction]
  public static void Unregister(Type t)
  {
    try
    {
      ActiveXCtrlHelper.RegasmUnregisterControl(t);
    }
    catch (Exception e)
    {
      Console.WriteLine(e.Message);
      // Same as Register: the message is printed and the exception is rethrown so the
      // unregistration fails visibly.
      throw;
    } //Catch and rethrow any exceptions so the user can see the error.
  }

  #region Private Data Members

  /// <summary>
  /// The timer used to animate the flow of air through the VALVATRO 2 chip.
  /// </summary>
  private DispatcherTimer mAnimationTimer = new DispatcherTimer();
  /// <summary>
  /// The plate type for the current user interface.
  /// </summary>
  private string mPlateType = "";
  /// <summary>
  /// The current plate data for this user interface.
  /// </summary>
  private PlateInfo mCurrentPlateInfo;
  /// <summary>
  /// The ARGB colors to use in the UI for the 8 valves that have fluid flow.
  /// </summary>
  private int[] mWellGroupColors = new int[VALVE_COUNT];
  /// <summary>
  /// The ARGB color to use in the UI for the 8 valves with fluid flow when
  /// they are in the X flow state.
  /// </summary>
  private int mPressureColorX;
  /// <summary>
  /// The ARGB color to use in the UI for the 8 valves with fluid flow when
  /// they are in the Y flow state.
  /// </summary>
  private int mPressureColorY;
  /// <summary>
  /// The animation direction value for the X flow state.
  /// </summary>
  private double mPressureX;
  /// <summary>
  /// The animation direction value for the Y flow state.
  /// </summary>
  private double mPressureY;
  /// <summary>
  /// The state of the 8 VALVATRO 2 chip valves with fluid flow.  They are either
  /// open or closed.
  /// </summary>
  private bool[] mValveOpenState = new bool[VALVE_COUNT];
  /// <summary>
  /// For the open valves the XY flow state of these valves.
  /// </summary>
  private bool[] mValveXYState = new bool[VALVE_COUNT];
  /// <summary>
  /// The current bitmap image to display.
  /// </summary>
  private Bitmap mUnitImage;

  #endregion

  #region Constructor, Disposal and Control Event Handling

  /// <summary>
  /// Default constructor.
  /// </summary>
  public VALVATRO2UnitView()
  {
    PlateInfo.update();
    InitializeComponent();

    // AllPaintingInWmPaint makes the control ignore WM_ERASEBKGND, which reduces flicker when used
    // together with UserPaint.
    SetStyle(ControlStyles.UserPaint, true);
    SetStyle(ControlStyles.AllPaintingInWmPaint, true);

    LostFocus += UnitView_LostFocus;
    ClientSizeChanged += new EventHandler(UnitView_HandleResize);

    // Initialize the colors of the valves to the colors that the user interface
    // selected.  These should be discoverable by opening valvatro2.ini.user and
    // finding them.

    // Open Config Access OnigControl.ini.user 
    INIFile mIniFile = new INIFile(ConfigTool.GetUserINIPath());

    // They are stored as a DWORD in hex so lets get those values and convert
    // to colors
    WellGroupColor1 = GetDefaultColor(mIniFile, "UserValveColors", "V1");
    WellGroupColor2 = GetDefaultColor(mIniFile, "UserValveColors", "V2");
    WellGroupColor3 = GetDefaultColor(mIniFile, "UserValveColors", "V3");
    WellGroupColor4 = GetDefaultColor(mIniFile, "UserValveColors", "V4");
    WellGroupColor5 = GetDefaultColor(mIniFile, "UserValveColors", "V5");
    WellGroupColor6 = GetDefaultColor(mIniFile, "UserValveColors", "V6");
    WellGroupColor7 = GetDefaultColor(mIniFile, "UserValveColors", "V7");
    WellGroupColor8 = GetDefaultColor(mIniFile, "UserValveColors", "V8");

    // They are stored as a DWORD in hex so lets get those values and convert
    // to colors
    PressureColorX = GetDefaultColor(mIniFile, "UserPressureColors", "PressureX");
    PressureColorY = GetDefaultColor(mIniFile, "UserPressureColors", "PressureY");

    // Initialize animation state
    PressureX = 0;
    PressureY = 0;

    // DispatcherTimer raises Tick on the thread that created it, so drawing and the PictureBox
    // update run on the constructing UI thread.
    mAnimationTimer.Interval = TimeSpan.FromMilliseconds(200);
    mAnimationTimer.Tick += new EventHandler(this.animationTimer_Elapsed);
    // The timer runs for the life of the control, and ticks draw only when there is something new.
    mAnimationTimer.Start();

    OnCreateControl();
  }

  /// <summary>
  /// Reads the colors written to the VALVATRO 2 app settings file OnigControl.ini.user.
  /// </summary>
  /// <param name="iniFile">Interface to the INI file for reading and writing.</param>
  /// <param name="section">name of the INI section.</param>
  /// <param name="key">The key of the key/value pair.</param>
  /// <returns>The RGB color number from the 32-bit value in the key.</returns>
  private static int GetDefaultColor(INIFile iniFile, string section, string key)
  {
    // A missing key reads as an empty string, which Convert.ToUInt32 rejects with a
    // FormatException. That exception escapes from the constructor and from UseValvatro2AppColors.
    byte[] color = BitConverter.GetBytes(Convert.ToUInt32(iniFile.IniReadValue(section, key, "")));
    // BitConverter gives the low byte first on Windows, so the INI number 0xRRGGBB arrives as
    // B, G, R. For example, 16744512 (0x00FF8040) gives bytes 40 80 FF 00 and returns the opaque
    // ARGB 0xFFFF8040, as the plate control reads it.
    return Color.FromArgb(color[2], color[1], color[0]).ToArgb();
  }

  /// <summary>
  /// Process Windows messages. This version ensures that only one control has the focus.
  /// </summary>
  [SecurityPermission(SecurityAction.LinkDemand, Flags = SecurityPermissionFlag.UnmanagedCode)]
  protected override void WndProc(ref Message m)
  {
    const int WM_SETFOCUS = 0x0007;
    const int WM_PARENTNOTIFY = 0x0210;
    const int WM_LBUTTONDOWN = 0x0201;
    const int WM_RBUTTONDOWN = 0x0204;
    const int WM_DESTROY = 0x0002;

    // Calling OnEnter here makes the Enter event fire when focus arrives through a raw Win32
    // message.
    if (m.Msg == WM_SETFOCUS)
    {
      // The EM's Win32 control processes this so we should too. EnterFocus is not enough.
      OnEnter(EventArgs.Empty);
    }
    else if (m.Msg == WM_PARENTNOTIFY &&
             (m.WParam.ToInt32() == WM_LBUTTONDOWN || m.WParam.ToInt32() == WM_RBUTTONDOWN))
    {
      // The picture box covers the whole control, so clicks land on the child and reach this
      // control only as WM_PARENTNOTIFY.
      if (!ContainsFocus)
      { // a child was clicked and we don't have the focus. Get it.
        OnEnter(EventArgs.Empty);
      }
    }
    else if (m.Msg == WM_DESTROY)
    {
      // The guard keeps Dispose from running again if the window is destroyed during disposal.
      if (!this.IsDisposed && !this.Disposing)
      {
        this.Dispose();
      }
    }

    // Every message, including those handled above, still goes to the base handler.
    base.WndProc(ref m);
  }

  /// <summary>
  /// Handler to strip focus from the control when it loses the focus.
  /// </summary>
  private void UnitView_LostFocus(object sender, EventArgs e)
  {
    ActiveXCtrlHelper.HandleFocus(this);
  }

  #endregion

  #region Public Properties and Methods

  /// <summary>
  /// Property that sets the ARGB color of the foreground of the user interface.
  /// </summary>
  public int ForeColor
  {
    set
    {
      // The int is a full ARGB value, and the base setter rejects colors with alpha below 255
      // unless the control supports transparent back colors. Pass 0xFF336699 (-13408615) rather
      // than 0x336699.
      base.ForeColor = System.Drawing.Color.FromArgb(value);
      mDirty = true;
    }
    get { return base.ForeColor.ToArgb(); }
  }
  /// <summary>
  /// Property that sets the ARGB color of the background of the user interface.
  /// </summary>
  public int BackColor
  {
    set
    {
      // Same ARGB rule as ForeColor. A value with a zero alpha byte makes the base BackColor
      // setter throw.
      base.BackColor = System.Drawing.Color.FromArgb(value);
      mDirty = true;
    }
    get { return base.BackColor.ToArgb(); }
  }

  /// <summary>
  /// Property that sets the plate type shown by the user interface.
  /// Setting this property loads the plate data containing the graphics
  /// shown on the user interface for the well groups.
  /// </summary>
  public string PlateType
  {
    set
    {
      if (value != "")
      {
        // The plate type is just a map handle used to get the corresponding plate info data.
        // It doesn't tell type of chip being used, so there is no reason why
        // it shouldn't be changeable.  The valvatro2 app uses this method to change
        // the selected plate type in the plate view.
        mPlateType = value;
        mCurrentPlateInfo = PlateInfo.find(value);
        mCurrentPlateInfo.load();

        mDirty = true;
      }
    }
    get { return mPlateType; }
  }

  /// <summary>
  /// Property that identifies the "open" valves on the VALVATRO2 chip.
  /// </summary>
  public string OpenWellGroups
  {
    get
    {
      // The result is always VALVE_COUNT characters long, in the same format the setter accepts.
      string lOpenValveState = "";
      for (int lValveIndex = 0; lValveIndex < VALVE_COUNT; lValveIndex++)
      {
        lOpenValveState += getValveState(lValveIndex);
      }
      return lOpenValveState;
    }
    set
    {
      string lOpenValveState = value;
      // A string of the wrong length is ignored as a whole, and no valve is changed.
      if (lOpenValveState.Length != VALVE_COUNT)
      {
        return;
      }
      for (int lValveIndex = 0; lValveIndex < VALVE_COUNT; lValveIndex++)
      {
        // Each character sets the valve at the same position, so "X0Y00000" opens valve 0 in X and
        // valve 2 in Y.
        setValveState(lValveIndex, lOpenValveState[lValveIndex]);
      }
    }
  }

  /// <summary>
  /// Property that sets the ARGB color of fluid flow for VALVATRO 2 chip valve 1.
  /// </summary>
  public int WellGroupColor1
  {
    get { return getWellGroupColor(0); }
    set { setWellGroupColor(0, value); }
  }
  /// <summary>
  /// Property that sets the ARGB color of fluid flow for VALVATRO 2 chip valve 2.
  /// </summary>
  public int WellGroupColor2
  {
    get { return getWellGroupColor(1); }
    set { setWellGroupColor(1, value); }
  }
  /// <summary>
  /// Property that sets the ARGB color of fluid flow for VALVATRO 2 chip valve 3.
  /// </summary>
  public int WellGroupColor3
  {
    get { return getWellGroupColor(2); }
    set { setWellGroupColor(2, value); }
  }
  /// <summary>
  /// Property that sets the ARGB color of fluid flow for VALVATRO 2 chip valve 4.
  /// </summary>
  public int WellGroupColor4
  {
    get { return getWellGroupColor(3); }
    set { setWellGroupColor(3, value); }
  }
  /// <summary>
  /// Property that sets the ARGB color of fluid flow for VALVATRO 2 chip valve 5.
  /// </summary>
  public int WellGroupColor5
  {
    get { return getWellGroupColor(4); }
    set { setWellGroupColor(4, value); }
  }
  /// <summary>
  /// Property that sets the ARGB color of fluid flow for VALVATRO 2 chip valve 6.
  /// </summary>
  public int WellGroupColor6
  {
    get { return getWellGroupColor(5); }
    set { setWellGroupColor(5, value); }
  }
  /// <summary>
  /// Property that sets the ARGB color of fluid flow for VALVATRO 2 chip valve 7.
  /// </summary>
  public int WellGroupColor7
  {
    get { return getWellGroupColor(6); }
    set { setWellGroupColor(6, value); }
  }
  /// <summary>
  /// Property that sets the ARGB color of fluid flow for VALVATRO 2 chip valve 8.
  /// </summary>
  public int WellGroupColor8
  {
    get { return getWellGroupColor(7); }
    set { setWellGroupColor(7, value); }
  }
  /// <summary>
  /// Property that sets the ARGB color of the fluid flow animation in the X direction.
  /// </summary>
  public int PressureColorX
  {
    // Pressure colors and directions do not set mDirty. Changes show on the next redraw, which
    // happens every tick only while some valve is open.
    set { mPressureColorX = value; }
    get { return mPressureColorX; }
  }
  /// <summary>
  /// Property that sets the ARGB color of the fluid flow animation in the Y direction.
  /// </summary>
  public int PressureColorY
  {
    set { mPressureColorY = value; }
    get { return mPressureColorY; }
  }
  /// <summary>
  /// Property that sets the animation direction in the X valve, negative or positive values
  /// select different animations.
  /// </summary>
  public double PressureX
  {
    // Only the sign matters: below zero selects the negative arrow set, and zero or above selects
    // the positive set.
    set { mPressureX = value; }
    get { return mPressureX; }
  }
  /// <summary>
  /// Property that sets the animation direction in the Y valve, negative or positive values
  /// select different animations.
  /// </summary>
  public double PressureY
  {
    set { mPressureY = value; }
    get { return mPressureY; }
  }
  #endregion

  #region accessors of colors

  /// <summary>
  /// Utility accessor for the the VALVATRO 2 valve color given the well group index.
  /// </summary>
  /// <param name="valveIdx">The index of the well group.</param>
  /// <returns>The ARGB number for the valve's color.</returns>
  private int getWellGroupColor(int valveIdx)
  {
    // valveIdx must be 0 to 7. WellGroupColorN maps to index N-1.
    return mWellGroupColors[valveIdx];
  }

  /// <summary>
  /// (Utility) mutator for the the color of the well group. The image is
  /// redrawn on the next animation tick.
  /// </summary>
  /// <param name="valveIdx">The well group index</param>
  /// <param name="color">The (A)RGB color number to set the fluid flow on the well group.</param>
  private void setWellGroupColor(int valveIdx, int color)
  {
    mWellGroupColors[valveIdx] = color;
    mDirty = true;
  }

  /// <summary>
  /// Returns the color of the valve.
  /// </summary>
  /// <param name="valveIdx">The valve index in question.</param>
  /// <returns>The color of the valve</returns>
  private Color getValveColor(int valveIdx)
  {
    Color lColor = Color.FromArgb(getWellGroupColor(valveIdx));
    return lColor;
  }

  /// <summary>
  /// Returns the pressure color for the valve's current XY flow state.
  /// </summary>
  /// <param name="valveIdx">The valve index in question.</param>
  /// <returns>The pressure color of the valve</returns>
  private Color getValveXYColor(int valveIdx)
  {
    // A true XY state means the Y direction.
    Color lColor = mValveXYState[valveIdx]
      ? Color.FromArgb(PressureColorY)
        : Color.FromArgb(PressureColorX);
    return lColor;
  }

  //Set the colors back to what valvatro2 has
  public void UseValvatro2AppColors()
  {
    // The settings file is read again on every call, so edits made since construction are picked
    // up.
    INIFile mIniFile = new INIFile(ConfigTool.GetUserINIPath());

    // They are stored as a DWORD in hex so lets get those values and convert
    // to colors
    WellGroupColor1 = GetDefaultColor(mIniFile, "UserValveColors", "V1");
    WellGroupColor2 = GetDefaultColor(mIniFile, "UserValveColors", "V2");
    WellGroupColor3 = GetDefaultColor(mIniFile, "UserValveColors", "V3");
    WellGroupColor4 = GetDefaultColor(mIniFile, "UserValveColors", "V4");
    WellGroupColor5 = GetDefaultColor(mIniFile, "UserValveColors", "V5");
    WellGroupColor6 = GetDefaultColor(mIniFile, "UserValveColors", "V6");
    WellGroupColor7 = GetDefaultColor(mIniFile, "UserValveColors", "V7");
    WellGroupColor8 = GetDefaultColor(mIniFile, "UserValveColors", "V8");

    // They are stored as a DWORD in hex so lets get those values and convert
    // to colors
    PressureColorX = GetDefaultColor(mIniFile, "UserPressureColors", "PressureX");
    PressureColorY = GetDefaultColor(mIniFile, "UserPressureColors", "PressureY");
  }

  #endregion

  #region protected methods - drawing and event handling

  // Send [wg = true/false] - added for controlling the chip graphic from an action or other add-in
  public void SetWellGroupOpen(int wg, bool isOpen)
  {
    // wg is one-based, from 1 to 8, and other values are ignored. Only the open state changes, so
    // a newly opened group flows in its last X/Y direction, which is X if it was never set.
    if ((0 < wg && wg <= 8) && (mValveOpenState[wg - 1] != isOpen))
    {
      mValveOpenState[wg - 1] = isOpen;
      mDirty = true;
    }
  }

  /// <summary>
  /// protected:   Generic handler for when the control is resized.
  /// </summary>
  private void UnitView_HandleResize(Object sender, EventArgs e)
  {
    Size = ClientSize;
    // The control is kept at the top-left of its host after every client-size change.
    Location = new Point(0, 0);

    mDirty = true;
    drawUnitImage();
  }

  /// <summary>
  /// protected:   Generic handler for when the timer receives an elapsed event.
  /// </summary>
  private void animationTimer_Elapsed(Object sender, EventArgs e)
  {
    // Since this one event is the only one that iterates the sequence index, then
    // each animation will change at the same frequency.
    mAnimationSequenceIndex++;
    // Every tick advances the shared index, even when nothing is drawn, so all valves stay in
    // step.
    drawUnitImage();
  }
  #endregion

  /// <summary>
  /// Method to find the correct size in which the background unit image should display.
  /// </summary>
  /// <returns>The well area bounding box for the plate inside the view.</returns>
  private Rectangle calcUnitRect()
  {
    //************************
    // Maintain aspect ratio
    //************************
    double lOrgWidth = mCurrentPlateInfo.UnitBackgroundImg.Width;
    double lOrgHeight = mCurrentPlateInfo.UnitBackgroundImg.Height;

    //Set the picture width and height to the width and height of the Gui.
    double lGuiWidth = Size.Width;
    double lGuiHeight = Size.Height;

    //Use linear ratios to decide on new width and height of image given aspect ratio
    double lXScale = (lOrgWidth == 0) ? 0.0 : (lGuiWidth / lOrgWidth);
    double lYScale = (lOrgHeight == 0) ? 0.0 : (lGuiHeight / lOrgHeight);

    //Use the smallest scale to make this the bounding box.
    double lScale = (lXScale < lYScale) ? lXScale : lYScale;

    int lNewWidth = (int)(lOrgWidth * lScale);
    int lNewHeight = (int)(lOrgHeight * lScale);

    //Re-create a rectangle of the siz of the new image, and transform the image coordinate to it.
    Rectangle lNewUnitRect = new Rectangle((int)(lGuiWidth - lNewWidth) / 2, (int)(lGuiHeight - lNewHeight) / 2,
                                              lNewWidth, lNewHeight);
    return lNewUnitRect;
  }

  #region drawing of the image

  /// <summary>
  /// The sequence index for circuit flow animation.
  /// </summary>
  private UInt64 mAnimationSequenceIndex = 0;

  /// <summary>
  /// Flag to determine if the plater changed, rendering the image invalid and
  /// requiring a redraw.
  /// </summary>
  private bool mDirty = false;

  /// <summary>
  /// Utility method to recalculate the entire image and control the correct index positions
  /// for all scalable bitmaps.
  /// </summary>
  private void drawUnitImage()
  {
    // Do not draw until the user has selected the plate type.
    if (mCurrentPlateInfo == null || mCurrentPlateInfo.UnitBackgroundImg == null)
    {
      // Ticks and resizes arrive before a plate type is set. They do nothing until a plate with a
      // background image is loaded.
      return;
    }

    // Only redraw when something changed.
    if (!mDirty)
    {
      return;
    }
    // The flag is cleared before drawing because the loop below sets it again for every open
    // valve. That keeps the animation redrawing on each tick while any valve is open. Once every
    // valve is closed, drawing stops until a property marks the view dirty.
    mDirty = false;

    // Starting point at 0,0 looks great on non-distorting UI
    Bitmap lPreviousImage = mUnitImage;
    mUnitImage = new Bitmap(Size.Width, Size.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
    Graphics lGraphicsForBitmap = Graphics.FromImage(mUnitImage);
    lGraphicsForBitmap.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;

    // Maintain background color
    Brush lBackColorFillBrush = new SolidBrush(base.BackColor);
    // base.BackColor is used because this.BackColor hides it with an int for COM callers.
    lGraphicsForBitmap.FillRectangle(lBackColorFillBrush, 0, 0, Size.Width, Size.Height);
    Rectangle newUnitRect = calcUnitRect();

    // Draw the background unit. Use image handler and method
    // BitmapImage2Bitmap to get the Bitmap type out of the Bitmap Image type
    // passed in by plate info.
    Bitmap lBackgroundImg = ImageHandler.BitmapImage2Bitmap(mCurrentPlateInfo.UnitBackgroundImg);
    lGraphicsForBitmap.DrawImage(lBackgroundImg, newUnitRect);
    lBackgroundImg.Dispose();

    // Draw the 8 valves with flow on, on top of the background image.
    for (int lValveIdx = 0; lValveIdx < VALVE_COUNT; lValveIdx++)
    {
      // Per-valve lists are indexed 0 to 7, so the plate data must hold at least VALVE_COUNT
      // entries in each list.
      BitmapImage lValveImg = mCurrentPlateInfo.UnitValveImgs[lValveIdx];
      Color lColor = getValveColor(lValveIdx);

      // Well groups can only be open XOR closed.
      if (mValveOpenState[lValveIdx] && lValveImg != null)
      {
        // The highlight is drawn first so the flow arrows land on top of it.
        Bitmap lColorValveImg = ImageHandler.ColorizeAlpha(lValveImg, lColor);

        // Draw the background valve highlight.
        lGraphicsForBitmap.DrawImage(lColorValveImg, newUnitRect);
        lColorValveImg.Dispose();

        // Draw a frame of the animation sequence based on the flow direction.
        double lAnimationDirection = (mValveXYState[lValveIdx]) ? PressureY : PressureX;

        // Select either a collection of positive or negative pressure
        // animation images.
        List<BitmapImage> lFlowSet
          = (lAnimationDirection < 0)
            ? mCurrentPlateInfo.UnitValveArrowNegativePressureImgs[lValveIdx]
            : mCurrentPlateInfo.UnitValveArrowPositivePressureImgs[lValveIdx];

        // Pause for count + 1 frames between animation sequence calls.
        int lAnimationSequenceCount = lFlowSet.Count;
        // Each cycle has one more tick than the set has frames, so one tick in every cycle shows
        // no arrow. With 4 frames the slots run 0 to 4 and slot 4 is blank, so the cycle lasts 5
        // ticks, or 1000 ms at the 200 ms interval. An empty set gives modulo 1, so the slot is
        // always 0 and no arrow is drawn.
        int lAnimationSequenceSlot = (int)(mAnimationSequenceIndex % (UInt64)(lAnimationSequenceCount + 1));
        if (lAnimationSequenceSlot < lAnimationSequenceCount)
        {
          BitmapImage lFlowSetEntry = lFlowSet[lAnimationSequenceSlot];

          // Only show flow if the images are not null.
          if (lFlowSetEntry != null)
          {
            Bitmap lColorFlowImg = ImageHandler.ColorizeAlpha(lFlowSetEntry, lColor);
            lGraphicsForBitmap.DrawImage(lColorFlowImg, newUnitRect);
            lColorFlowImg.Dispose();
          }
        }

        // Animation is in progress on the current valve.
        mDirty = true;
      }
      else
      {
        // Draw each closed valve dimmed.
        Bitmap lDarkenedValveImg = ImageHandler.ColorizeAlpha(lValveImg, lColor, 0.3);
        lGraphicsForBitmap.DrawImage(lDarkenedValveImg, newUnitRect);
        lDarkenedValveImg.Dispose();
      }
    }

    lBackColorFillBrush.Dispose();
    lGraphicsForBitmap.Dispose();

    // Update the user interface.
    mMainPictureBox.Image = mUnitImage;
    if (lPreviousImage != null)
    {
      lPreviousImage.Dispose();
    }
  }
  #endregion

  /// <summary>
  /// Private accessor for valve state.
  /// </summary>
  /// <param name="v">The valve to read from<value>0</value> thru <value>7</value> for VALVATRO 2.</param>
  /// <returns><value>'Y'</value> for open in Y. <value>'X'</value> for open in X.
  /// <value>'0'</value> for a closed valve.</returns>
  private char getValveState(int v)
  {
    // Out-of-range indexes read as closed rather than throwing.
    if (v < 0 || VALVE_COUNT <= v) return VALVE_CLOSED;
    if (!mValveOpenState[v]) return VALVE_CLOSED;
    if (!mValveXYState[v]) return VALVE_OPEN_X;
    return VALVE_OPEN_Y;
  }

  /// <summary>
  /// Private mutator for valve state.
  /// </summary>
  /// <param name="v">The valve (or well group in UI speak) to change.</param>
  /// <param name="s">The state is one of <value>'Y'</value> for open in Y,
  /// <value>'X'</value> for open in X, or <value>'0'</value> for a closed valve.
  /// </param>
  private void setValveState(int v, char s)
  {
    if (0 <= v && v < VALVE_COUNT)
    {
      // Starting from the current values means an unrecognised character leaves the valve
      // unchanged. '0' also keeps the stored X/Y direction.
      bool lNewOpenState = mValveOpenState[v];
      bool lNewXYState = mValveXYState[v];

      // Lower-case 'x' and 'y' are accepted.
      switch (char.ToUpper(s))
      {
        case VALVE_OPEN_X:
          lNewOpenState = true;
          lNewXYState = false;
          break;
        case VALVE_OPEN_Y:
          lNewOpenState = true;
          lNewXYState = true;
          break;
        case VALVE_CLOSED:
          lNewOpenState = false;
          break;
      }

      // The view is marked dirty only on an actual change, so repeating the same state causes no
      // redraw.
      if (lNewOpenState != mValveOpenState[v] ||
          lNewXYState != mValveXYState[v])
      {
        mValveOpenState[v] = lNewOpenState;
        mValveXYState[v] = lNewXYState;
        mDirty = true;
      }
    }
  }

  /// <summary>
  /// Clean up any resources being used.
  /// </summary>
  protected override void Dispose(bool disposing)
  {
    if (disposing)
    {
      mAnimationTimer.Stop();
      mAnimationTimer.Tick -= animationTimer_Elapsed;
      if (components != null)
      {
        // Only designer components are released here.
        components.Dispose();
      }
    }
    base.Dispose(disposing);
  }

  #region Designer generated code
  private IContainer components;
  /// <summary>
  /// mMainPictureBox.
  /// </summary>
  private System.Windows.Forms.PictureBox mMainPictureBox;

  /// <summary>
  /// Method required for designer support. Do not use the
  /// code editor to modify this method.
  /// </summary>
  private void InitializeComponent()
  {
    this.mMainPictureBox = new System.Windows.Forms.PictureBox();
    ((System.ComponentModel.ISupportInitialize)(this.mMainPictureBox)).BeginInit();
    this.SuspendLayout();
    // 
    // mMainPictureBox
    // 
    this.mMainPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)
                    | System.Windows.Forms.AnchorStyles.Right)));
    this.mMainPictureBox.Location = new System.Drawing.Point(0, 0);
    this.mMainPictureBox.Name = "mMainPictureBox";
    this.mMainPictureBox.Size = new System.Drawing.Size(226, 170);
    this.mMainPictureBox.TabIndex = 0;
    this.mMainPictureBox.TabStop = false;
    // 
    // VALVATRO2PlateControl
    // 
    this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
    this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
    this.Controls.Add(this.mMainPictureBox);
    this.Name = "VALVATRO2PlateControl";
    this.Size = new System.Drawing.Size(229, 173);
    ((System.ComponentModel.ISupportInitialize)(this.mMainPictureBox)).EndInit();
    this.ResumeLayout(false);
  }

  #endregion

}
