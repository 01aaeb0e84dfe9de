/*
 * A Windows Forms user control, exposed to COM as an ActiveX control, that draws a plate image
 * with eight well-group overlays. Each overlay is tinted with its group color, drawn faint when
 * the group is closed and, in dual pressure mode, paired with an X or Y pressure overlay.
 * Per-valve state lives in parallel arrays indexed 0 to 7; state setters update those arrays and
 * call drawPlateImage, which rebuilds a bitmap the size of the control and gives it to the picture
 * box. Clicks are mapped into the plate image's pixel space and hit-tested against each group's
 * mask. A hit raises ControlClicked with the toggled value but changes no state, so state changes
 * only through SetWellGroupOpen, SetWellGroupXY or OpenWellGroups.
 */
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using ConfigAccess;
using DeviceManagerInterface;
using System.Windows.Media.Imaging;
using CommonLibrary;


namespace Falcon_2Plate_Control
{

		/// <summary>
		/// The events come from AxPlateControlEvents, and ClassInterfaceType.None exposes the class
		/// to COM only through the AxPlateControl interface; the Guid fixes the class ID under
		/// which it is registered.
		/// </summary>
		[ComSourceInterfaces(typeof(AxPlateControlEvents))]
		[ClassInterface(ClassInterfaceType.None)]
		[Guid("EE39C509-3683-4BD1-8CFA-6D389344A4CC")]
		public class VALVATRO2PlateControl:UserControl, AxPlateControl
		{
			/// <summary>
			/// Regasm calls this during COM registration; the message is printed and the exception
			/// rethrown so that registration fails rather than finishing half-done.
			/// </summary>
			[EditorBrowsable(EditorBrowsableState.Never)]
			[ComRegisterFunction]
			public static void Register(Type t)
			{
				try
				{
					ActiveXCtrlHelper.RegasmRegisterControl(t);
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
					throw;
				}
			}
			/// <summary>
			/// Counterpart of Register, called by regasm when unregistering; it reports and
			/// rethrows the same way.
			/// </summary>
			[EditorBrowsable(EditorBrowsableState.Never)]
			[ComUnregisterFunction]
			public static void Unregister(Type t)
			{
				try
				{
					ActiveXCtrlHelper.RegasmUnregisterControl(t);
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
					throw;
				}
			}
			/// <summary>
			/// Sizes every per-valve array and fixes the length of the OpenWellGroups string.
			/// </summary>
			private const int VALVE_COUNT = 8;
			/// <summary>
			/// Character codes used in OpenWellGroups: '0' for a closed group, 'X' or 'Y' for an
			/// open group and the pressure it uses.
			/// </summary>
			private const char VALVE_CLOSED = '0';
			private const char VALVE_OPEN_X = 'X';
			private const char VALVE_OPEN_Y = 'Y';

			/// <summary>
			/// The bitmap the picture box currently shows; drawPlateImage replaces it and disposes
			/// the previous one.
			/// </summary>
			private Bitmap mPlateImage;
			private string mPlateType = "";
			/// <summary>
			/// Null until PlateType is set; drawPlateImage and ClickHandler return early while it
			/// or its background image is null.
			/// </summary>
			private PlateInfo mCurrentPlateInfo;

			/// <summary>
			/// ARGB color ints; index 0 is well group 1.
			/// </summary>
			private int[] mWellGroupColors = new int[VALVE_COUNT];
			/// <summary>
			/// Holds the last mouse position from down, move and up events, because the Click event
			/// carries no coordinates.
			/// </summary>
			private Point mMouseClickLoc = new Point();

			/// <summary>
			/// true in mValveXYState means pressure Y, false means pressure X; the XY value is kept
			/// even while the group is closed.
			/// </summary>
			private bool[] mValveOpenState = new bool[VALVE_COUNT];
			private bool[] mValveXYState = new bool[VALVE_COUNT];

			private int mPressureColorX;
			private int mPressureColorY;
			/// <summary>
			/// Only ever set to true, through EnableDualPressureMode; it adds pressure overlays to
			/// drawing and hit-testing.
			/// </summary>
			private bool mDualPressureMode;

			/// <summary>
			/// InitializeComponent must run before the handlers are attached, because it creates
			/// mMainPictureBox; the colors are then loaded from the user INI file.
			/// </summary>
			public VALVATRO2PlateControl()
			{
				PlateInfo.update();
				InitializeComponent();
				mMainPictureBox.Click += ClickHandler;
				mMainPictureBox.MouseUp += MouseUpHandler;
				mMainPictureBox.MouseDown += MouseDownHandler;
				mMainPictureBox.MouseMove += MouseMoveHandler;
				SetStyle(ControlStyles.UserPaint, true); // We want to handle painting
				SetStyle(ControlStyles.AllPaintingInWmPaint, true); // We want to handle painting
				LostFocus += PlateControl_LostFocus;
				ControlAdded += PlateControl_ControlAdded;
				ClientSizeChanged += PlateControl_HandleResize;
				UseValvatro2AppColors(); // call reset to set default colors
				this.OnCreateControl();
			}
			/// <summary>
			/// The INI value must parse as an unsigned integer laid out as 0xRRGGBB; on a
			/// little-endian machine bytes[0] is blue and bytes[2] is red, e.g. 16711680 (0xFF0000)
			/// gives opaque red. The top byte is ignored, and alpha is always 255.
			/// </summary>
			static private int GetDefaultColor(INIFile iniFile, string section, string key)
			{
				byte[] bytes = BitConverter.GetBytes(Convert.ToUInt32(iniFile.IniReadValue(section, key, "")));
				System.Drawing.Color color = Color.FromArgb(bytes[2], bytes[1], bytes[0]);
				int retVal = color.ToArgb();
				return retVal;
			}

			//Wire this new control up to the validation handler 
			void PlateControl_ControlAdded(object sender, ControlEventArgs e)
			{
				ActiveXCtrlHelper.WireUpHandlers(e.Control, ValidationHandler);
			}

			//This code is slightly adapted from MSDN
			//it simulates the Lost Focus behavior as expected by VB Classic
			internal void ValidationHandler(object sender, EventArgs e)
			{
				//If this control contains the new focus do nothing.

				if (this.ContainsFocus)
					return;

				this.OnLeave(e);

				// OnLeave has already run; validation follows only when CausesValidation is set. A
				// cancel sends focus back to the active child, and in every other case Validated
				// is raised.
				if (this.CausesValidation)
				{
					System.ComponentModel.CancelEventArgs ce = new System.ComponentModel.CancelEventArgs();

					this.OnValidating(ce);

					//Cancel event is set and ActiveControl is set to this control, setting focus to it 
					if (ce.Cancel && this.ActiveControl != null)
					{
						this.ActiveControl.Focus();
					}
					else
					{
						this.OnValidated(e);
					}
				}
			}

			[System.Security.Permissions.SecurityPermissionAttribute(System.Security.Permissions.SecurityAction.LinkDemand, Flags = System.Security.Permissions.SecurityPermissionFlag.UnmanagedCode)]
			protected override void WndProc(ref Message m)
			{
				//
				// When focus is coming from outside this instance, handle WM_SETFOCUS
				//


				if (m.Msg == 0x7)
				{
					{
						// WM_SETFOCUS (0x7): the window itself received focus, so Enter is raised.
						this.OnEnter(EventArgs.Empty);
					}
				}

				if (m.Msg == 0x0210) // WM_PARENTNOTIFY
				{
					// Clicks on child windows arrive as WM_PARENTNOTIFY, with the button message
					// in WParam. Enter is raised only when focus is not already inside, so it is
					// not raised twice.
					if (((m.WParam).ToInt32() == 0x0201 /* WM_LBUTTONDOWN */ || m.WParam.ToInt32() == 0x0204 /* WM_RBUTTONDOWN */))
					{
						if (this.ContainsFocus == false)
						{
							this.OnEnter(EventArgs.Empty);
						}
					}
				}

				if (m.Msg == 0x0002) // WM_DESTROY
				{
					// The guard stops Dispose from being entered again while the control is
					// already being torn down.
					if (IsDisposed == false && Disposing == false)
						Dispose();
				}

				// Every message, including those handled above, still reaches the base handler.
				base.WndProc(ref m);
			}

			private void PlateControl_LostFocus(object sender, EventArgs e)
			{
				ActiveXCtrlHelper.HandleFocus(this);
			}

			/// <summary>
			/// Hides the base property with an ARGB int for COM hosts; setting it redraws the
			/// plate.
			/// </summary>
			public int ForeColor
			{
				get { return base.ForeColor.ToArgb(); }
				set
				{
					base.ForeColor = System.Drawing.Color.FromArgb(value);
					drawPlateImage();
				}
			}

			/// <summary>
			/// drawPlateImage fills the area around the plate rectangle with this color.
			/// </summary>
			public int BackColor
			{
				get { return base.BackColor.ToArgb(); }
				set
				{
					base.BackColor = System.Drawing.Color.FromArgb(value);
					drawPlateImage();
				}
			}

			public string PlateType
			{
				get { return mPlateType; }
				set
				{
					// An empty string is ignored and leaves the current plate in place; otherwise
					// the plate info is looked up, loaded, redrawn and announced through
					// PropertyChanged.
					if (value != "")
					{ // Cant' set to null
						mPlateType = value;
						mCurrentPlateInfo = PlateInfo.find(value);
						mCurrentPlateInfo.load();
						drawPlateImage();
						if (PropertyChanged != null)
						{
							PropertyChanged("PlateType", value);
						}
					}
				}
			}

			public string KnownPlateTypes
			{
				// One plate type name per line.
				get { return string.Join("\n", PlateInfo.getPlateTypeList()); }
			}


			/// <summary>
			/// One character per group in order; e.g. group 1 open on Y and group 3 open on X, with
			/// the rest closed, reads "Y0X00000".
			/// </summary>
			public string OpenWellGroups
			{
				get
				{
					string retVal = "";
					for (int v = 0; v < VALVE_COUNT; v++)
					{
						retVal += getValveState(v);
					}
					return retVal;
				}
				set
				{
					string newValveStr = (string)value;
					// A string of the wrong length is silently ignored; lowercase is accepted, and
					// any other character leaves that group unchanged. No PropertyChanged event is
					// raised.
					if (newValveStr.Length != VALVE_COUNT)
					{
						return;
					}

					for (int v = 0; v < VALVE_COUNT; v++)
					{
						setValveState(v, newValveStr[v]);
					}
					drawPlateImage();
				}
			}

			/// <summary>
			/// WellGroupColor1 to 8 map the 1-based group numbers onto indexes 0 to 7.
			/// </summary>
			public int WellGroupColor1
			{
				get { return getWellGroupColor(0); }
				set { setWellGroupColor(0, value); }
			}
			public int WellGroupColor2
			{
				get { return getWellGroupColor(1); }
				set { setWellGroupColor(1, value); }
			}
			public int WellGroupColor3
			{
				get { return getWellGroupColor(2); }
				set { setWellGroupColor(2, value); }
			}
			public int WellGroupColor4
			{
				get { return getWellGroupColor(3); }
				set { setWellGroupColor(3, value); }
			}
			public int WellGroupColor5
			{
				get { return getWellGroupColor(4); }
				set { setWellGroupColor(4, value); }
			}
			public int WellGroupColor6
			{
				get { return getWellGroupColor(5); }
				set { setWellGroupColor(5, value); }
			}
			public int WellGroupColor7
			{
				get { return getWellGroupColor(6); }
				set { setWellGroupColor(6, value); }
			}
			public int WellGroupColor8
			{
				get { return getWellGroupColor(7); }
				set { setWellGroupColor(7, value); }
			}

			/// <summary>
			/// These setters do not redraw; a new pressure color shows on the next drawPlateImage
			/// call.
			/// </summary>
			public int PressureColorX
			{
				get { return mPressureColorX; }
				set { mPressureColorX = value; }
			}
			public int PressureColorY
			{
				get { return mPressureColorY; }
				set { mPressureColorY = value; }
			}

			private int getWellGroupColor(int valveIdx)
			{
				return mWellGroupColors[valveIdx];
			}
			/// <summary>
			/// Only invalidates; the picture box bitmap keeps the old color until drawPlateImage
			/// rebuilds it.
			/// </summary>
			private void setWellGroupColor(int valveIdx, int color)
			{
				mWellGroupColors[valveIdx] = color;
				Invalidate();
			}

			private Color getValveColor(int valveIdx)
			{
				return Color.FromArgb(getWellGroupColor(valveIdx));
			}

			private Color getValveXYColor(int valveIdx)
			{
				// false selects PressureColorX and true selects PressureColorY.
				return Color.FromArgb(mValveXYState[valveIdx] ? PressureColorY : PressureColorX);
			}

			public void UseValvatro2AppColors()
			{
				// Reads V1 to V8 from the UserValveColors section and PressureX and PressureY from
				// UserPressureColors in the user INI file.
				INIFile iniFile = new INIFile(ConfigTool.GetUserINIPath());
				WellGroupColor1 = GetDefaultColor(iniFile, "UserValveColors", "V1");
				WellGroupColor2 = GetDefaultColor(iniFile, "UserValveColors", "V2");
				WellGroupColor3 = GetDefaultColor(iniFile, "UserValveColors", "V3");
				WellGroupColor4 = GetDefaultColor(iniFile, "UserValveColors", "V4");
				WellGroupColor5 = GetDefaultColor(iniFile, "UserValveColors", "V5");
				WellGroupColor6 = GetDefaultColor(iniFile, "UserValveColors", "V6");
				WellGroupColor7 = GetDefaultColor(iniFile, "UserValveColors", "V7");
				WellGroupColor8 = GetDefaultColor(iniFile, "UserValveColors", "V8");
				PressureColorX = GetDefaultColor(iniFile, "UserPressureColors", "PressureX");
				PressureColorY = GetDefaultColor(iniFile, "UserPressureColors", "PressureY");
			}

			public void EnableDualPressureMode()
			{
				mDualPressureMode = true;
				drawPlateImage();
			}

			public void SetWellGroupOpen(int wg, bool isOpen)
			{
				// wg is 1-based. Out-of-range or unchanged values do nothing, with no event and no
				// redraw; a change raises e.g. "3,True" for group 3.
				if (0 < wg && wg <= VALVE_COUNT && mValveOpenState[wg - 1] != isOpen)
				{
					mValveOpenState[wg - 1] = isOpen;
					if (PropertyChanged != null)
					{
						PropertyChanged("WellGroupOpen", wg.ToString() + "," + isOpen.ToString());
					}
					drawPlateImage();
				}
			}
			public bool IsWellGroupOpen(int wg)
			{
				// Out-of-range group numbers report closed.
				return (0 < wg && wg <= VALVE_COUNT) &&
								mValveOpenState[wg - 1];
			}

			public void SetWellGroupXY(int wg, bool isY)
			{
				if (0 < wg && wg <= VALVE_COUNT && mValveXYState[wg - 1] != isY)
				{
					mValveXYState[wg - 1] = isY;
					if (PropertyChanged != null)
					{
						// The event value names the pressure, e.g. "3,Y".
						PropertyChanged("WellGroupXY", wg.ToString() + "," + (isY ? "Y" : "X"));
					}
					drawPlateImage();
				}
			}
			public bool isWellGroupXY(int wg)
			{
				return (0 < wg && wg <= VALVE_COUNT) &&
								mValveXYState[wg - 1];
			}

			/// <summary>
			/// Concatenates the numbers of the groups bonded to wg, e.g. groups 2 and 5 give "25".
			/// It returns an empty string when wg has no entry.
			/// </summary>
			public string GetBondedWellGroups(int wg)
			{
				StringBuilder retVal = new StringBuilder();
				if (mCurrentPlateInfo.BondedValves.ContainsKey((WellGroup)wg))
				{
					List<WellGroup> bondedValveList = mCurrentPlateInfo.BondedValves[(WellGroup)wg];
					foreach (WellGroup v in bondedValveList)
					{
						retVal.Append(((int)v).ToString());
					}
				}
				return retVal.ToString();
			}

			[ComVisible(false)]
			public delegate void PropertyChangedEventHandler(string propertyName, string value);
			public event PropertyChangedEventHandler PropertyChanged;
			[ComVisible(false)]
			public delegate void ControlClickedEventHandler(string controlName, string value);

			public event ControlClickedEventHandler ControlClicked;
			private void ClickHandler(object sender, EventArgs e)
			{

				if (ControlClicked == null)
				{
					// we aren't registered to listen to anything, 
					// so don't bother computing what they clicked
					return;
				}

				if (mCurrentPlateInfo == null ||
						mCurrentPlateInfo.PlateBackgroundImg == null)
				{
					return;
				}

				// Worked example: a 500x300 control and a 1000x400 image give plateRect
				// (0,50,500,200). A click at (250,150) becomes (250,100), then scales to (500,200)
				// in mask pixels. The math is integer, and multiplying before dividing keeps
				// precision.
				Rectangle plateRect = calcPlateRect();

				// click location in space of plateRect
				int xx = mMouseClickLoc.X - plateRect.X - mMainPictureBox.Location.X;
				int yy = mMouseClickLoc.Y - plateRect.Y - mMainPictureBox.Location.Y;

				// click location in scaled pixels of original mask image
				xx = (int)(xx * mCurrentPlateInfo.PlateBackgroundImg.PixelWidth / plateRect.Width);
				yy = (int)(yy * mCurrentPlateInfo.PlateBackgroundImg.PixelHeight / plateRect.Height);
				// Groups are tested in ascending order and the first hit wins; in dual mode a
				// group's pressure mask is tested right after its own mask. The event carries the
				// toggled value, not the current one.
				for (int ii = 0; ii < VALVE_COUNT; ii++)
				{
					BitmapImage curBmp = mCurrentPlateInfo.WellGroupImgs[ii];
					if (ImageHandler.IsMaskHit(curBmp, xx, yy))
					{
						ControlClicked("WellGroupOpen" + (ii + 1).ToString(),
														(!mValveOpenState[ii]).ToString());
						return;
					}
					if (mDualPressureMode)
					{
						BitmapImage pressureBmp = mCurrentPlateInfo.WellGroupPressureImgs[ii];
						if (ImageHandler.IsMaskHit(pressureBmp, xx, yy))
						{
							ControlClicked("WellGroupXY" + (ii + 1).ToString(),
															(!mValveXYState[ii]).ToString());
							return;
						}
					}
				}
			}
			private void MouseUpHandler(object sender, MouseEventArgs mea)
			{
				// All three mouse handlers store the position, so Click reads the most recent one.
				mMouseClickLoc = mea.Location;
			}

			private void MouseDownHandler(object sender, MouseEventArgs mea)
			{
				mMouseClickLoc = mea.Location;
			}

			private void MouseMoveHandler(object sender, MouseEventArgs mea)
			{
				mMouseClickLoc = mea.Location;
			}


			private void PlateControl_HandleResize(object sender, EventArgs e)
			{
				//This is to cure a problem when you use the hosting container's border
				Size = ClientSize;
				Location = new Point(0, 0);
				drawPlateImage();
			}

			private Rectangle calcPlateRect()
			{
				// Scales the image by the smaller of the two axis ratios so the whole plate fits,
				// then centers it. A zero image dimension makes its ratio 0, which gives an empty
				// rectangle at the center.
				double imgW = mCurrentPlateInfo.PlateBackgroundImg.Width;
				double imgH = mCurrentPlateInfo.PlateBackgroundImg.Height;
				double ctlW = Size.Width;
				double ctlH = Size.Height;

				double widthRatio = imgW == 0 ? 0 : ctlW / imgW;
				double heightRatio = imgH == 0 ? 0 : ctlH / imgH;

				double resizeRatio = widthRatio < heightRatio ? widthRatio : heightRatio;
				int newPlateW = (int)(imgW * resizeRatio);
				int newPlateH = (int)(imgH * resizeRatio);
				return new Rectangle((int)(ctlW - newPlateW) / 2, (int)(ctlH - newPlateH) / 2,
															newPlateW, newPlateH);
			}

			private void drawPlateImage()
			{
				if (mCurrentPlateInfo == null ||
						mCurrentPlateInfo.PlateBackgroundImg == null)
				{
					return;
				}

				// The new bitmap is assigned to the picture box before the old one is disposed, so
				// the picture box never points at a disposed image.
				Bitmap oldPlateImage = mPlateImage;
				mPlateImage = new Bitmap(Size.Width, Size.Height,
																	PixelFormat.Format32bppArgb);
				Graphics graph = Graphics.FromImage(mPlateImage);
				graph.CompositingMode =
						System.Drawing.Drawing2D.CompositingMode.SourceOver;

				Brush backBrush = new SolidBrush(base.BackColor);
				graph.FillRectangle(backBrush, 0, 0, Size.Width, Size.Height);

				Rectangle plateRect = calcPlateRect();
				Bitmap backgroundImg = ImageHandler.BitmapImage2Bitmap(
					mCurrentPlateInfo.PlateBackgroundImg);
				graph.DrawImage(backgroundImg, plateRect);
				backgroundImg.Dispose();

				for (int ii = 0; ii < VALVE_COUNT; ii++)
				{
					BitmapImage curBmp = mCurrentPlateInfo.WellGroupImgs[ii];
					Color color = getValveColor(ii);
					// Open groups are tinted fully; closed ones are tinted at 0.3 so they still
					// show faintly.
					Bitmap coloredImg = mValveOpenState[ii] ?
							ImageHandler.ColorizeAlpha(curBmp, color) :
							ImageHandler.ColorizeAlpha(curBmp, color, 0.3);

					graph.DrawImage(coloredImg, plateRect);
					coloredImg.Dispose();

					if (mDualPressureMode)
					{
						// Pressure overlays are drawn over each group's own overlay, colored by
						// its X or Y state.
						BitmapImage pressureBmp = mCurrentPlateInfo.WellGroupPressureImgs[ii];
						Bitmap pressureImg = ImageHandler.ColorizeAlpha(pressureBmp, getValveXYColor(ii));
						graph.DrawImage(pressureImg, plateRect);
						pressureImg.Dispose();
					}
				}
				graph.Dispose();
				backBrush.Dispose();
				mMainPictureBox.Image = mPlateImage;
				if (oldPlateImage != null)
				{
					oldPlateImage.Dispose();
				}
				Invalidate();
			}
			private Char getValveState(int v)
			{
				// Out-of-range indexes report closed.
				if (v < 0 || VALVE_COUNT <= v)
				{
					return VALVE_CLOSED;
				}

				if (!mValveOpenState[v])
				{
					return VALVE_CLOSED;
				}

				return mValveXYState[v] ? VALVE_OPEN_Y : VALVE_OPEN_X;
			}
			private void setValveState(int v, char s)
			{
				if (0 <= v && v < VALVE_COUNT)
				{
					s = Char.ToUpper(s);
					switch (s)
					{
						// Closing a group leaves its XY flag alone; opening always sets that flag
						// explicitly.
						case VALVE_OPEN_X:
							mValveOpenState[v] = true;
							mValveXYState[v] = false;
							break;
						case VALVE_OPEN_Y:
							mValveOpenState[v] = true;
							mValveXYState[v] = true;
							break;
						case VALVE_CLOSED:
							mValveOpenState[v] = false;
							break;
					}
				}
			}

			protected override void Dispose(bool disposing)
			{
				// Disposes only the designer components before the base cleanup.
				if (disposing && (components != null))
				{
					components.Dispose();
				}
				base.Dispose(disposing);
			}

			//  Do not add any new methods or properties from this point

			#region Windows Form Designer generated code

			//Required by the Windows Form Designer
			private System.ComponentModel.IContainer components;
			/// <summary>
			/// The picture box is anchored on all four sides so it follows the control's size.
			/// </summary>
			[System.Diagnostics.DebuggerStepThrough()]
			private void InitializeComponent()
			{
				this.mMainPictureBox = new System.Windows.Forms.PictureBox();
				((System.ComponentModel.ISupportInitialize)this.mMainPictureBox).BeginInit();
				this.SuspendLayout();
				//
				//mMainPictureBox
				//
				this.mMainPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
				this.mMainPictureBox.Location = new System.Drawing.Point(0, 0);
				this.mMainPictureBox.Name = "mMainPictureBox";
				this.mMainPictureBox.Size = new System.Drawing.Size(492, 280);
				this.mMainPictureBox.TabIndex = 0;
				this.mMainPictureBox.TabStop = false;
				//
				//VALVATRO2PlateControl
				//
				this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
				this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
				this.Controls.Add(this.mMainPictureBox);
				this.Name = "VALVATRO2PlateControl";
				this.Size = new System.Drawing.Size(495, 283);
				((System.ComponentModel.ISupportInitialize)this.mMainPictureBox).EndInit();
				this.ResumeLayout(false);
			}
			/// <summary>
			/// Shows mPlateImage and is the source of every mouse event used for hit-testing.
			/// </summary>
			private PictureBox mMainPictureBox;

			#endregion
		}
}
