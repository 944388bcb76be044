/*
 * Draws a three-column WPF topology view of masters, clients and sensors. Each device is an image
 * in its own star-sized grid row, with a blink rectangle behind it in the same row, and lines on
 * two canvases between the columns link the devices. Callers add devices and connections, then
 * activate, deactivate, blink or remove them; each call marshals its UI work onto a dispatcher and
 * keeps the dictionaries of images, blink boxes, blinkers and lines in step with the visual tree.
 * After each structural change UpdateTopology recomputes every image's vertical centre and moves
 * the line ends onto those centres. Clicks on an image are passed to the subscribers of that
 * column's click event, together with the device's active and blinking state.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace FtdiCommunication
{
    public partial class ConnectionScreenCtrl : UserControl, INotifyPropertyChanged
    {
        #region // standard class members ////////////////////////////////////////////////////////
        /// <summary>
        /// Raised by every property setter below so that bindings to this control, which is its own
        /// DataContext, refresh; the dependency-property wrappers raise it in addition to the
        /// dependency system's own change notification.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The compiler fills in the caller's member name when no argument is given, but callers
        /// here always pass the name explicitly, including for DisplayElementHeight and
        /// DisplayElementWidth, which have no setter and are refreshed only through this call.
        /// </summary>
        protected void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Suffix appended to a device element name to form its blink rectangle's name, e.g.
        /// "Master3" gives "Master3Blinker"; _Blink builds the blinker key the same way, and
        /// _StopBlink reads the rectangle's Name, so both must stay equal.
        /// </summary>
        private string _BlinkerName = "Blinker";
        /// <summary>
        /// Separator between the two endpoint names of a connection line, e.g. "Master3_Client7".
        /// Every lookup splits on it and reads parts 0 and 1, so device names are expected to
        /// contain no such character.
        /// </summary>
        private char _Delimiter = '_';

        public ConnectionScreenCtrl()
        {
            InitializeComponent();
            // Making the control its own DataContext lets XAML and the elements created at run
            // time bind to properties such as DisplayElementHeight and the connection thicknesses.
            this.DataContext = this;
            Description = "Connecting ...";
        }

        /// <summary>
        /// Preview mouse-down handler that AddMaster, AddClient and AddSensor attach to each device
        /// image. The image's parent grid identifies the column; active state comes from the Tag
        /// string and blinking state from the blinker dictionaries. Name, isActive and isBlinking
        /// are then passed to that column's click delegate, and nothing is raised when the column
        /// has no subscriber.
        /// </summary>
        private void _OnControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Exact type check: only Image senders are handled. Blink rectangles share the row but
            // never get this handler.
            if (sender.GetType().Equals(typeof(Image)))
            {
                Image img = (Image)sender;
                if (img.Parent != null && img.Parent.GetType().Equals(typeof(Grid)))
                {
                    Grid grid = (Grid)img.Parent;
                    bool isActive = true;
                    bool isBlinking = true;
                    string name = ((Image)sender).Name;
                    // Digits of the element name, e.g. "Master12" gives 12. Only the master branch
                    // uses it, because masters are keyed by number while clients and sensors are
                    // keyed by their full name.
                    int devIdx = IdFromElementName(name);
                    // Any Tag other than "Inactive" counts as active; the Add methods set
                    // "Inactive" and the Activate methods set "Active".
                    if (img.Tag.ToString() == "Inactive")
                    {
                        isActive = false;
                    }
                    if (grid.Equals(MasterGrid))
                    {
                        // A column with no subscribers returns here, before any blink state is
                        // looked up on the dispatcher.
                        if (!IsOnClickedMasterSubscribed) return;
                        if (!IsMasterBlinking(devIdx))
                        {
                            isBlinking = false;
                        }
                        // The delegate runs through Dispatcher.Invoke at Input priority, so
                        // subscribers execute on the UI thread and this handler waits for them to
                        // finish.
                        this.Dispatcher?.Invoke(new Action(() => _OnClickedMaster.Invoke(name, isActive, isBlinking)), DispatcherPriority.Input);
                    }
                    else if (grid.Equals(ClientGrid))
                    {
                        if (!IsOnClickedClientSubscribed) return;
                        if (!IsClientBlinking(name))
                        {
                            isBlinking = false;
                        }
                        this.Dispatcher?.Invoke(new Action(() => _OnClickedClient.Invoke(name, isActive, isBlinking)), DispatcherPriority.Input);
                    }
                    else if (grid.Equals(SensorGrid))
                    {
                        if (!IsOnClickedSensorSubscribed) return;
                        if (!IsSensorBlinking(name))
                        {
                            isBlinking = false;
                        }
                        this.Dispatcher?.Invoke(new Action(() => _OnClickedSensor.Invoke(name, isActive, isBlinking)), DispatcherPriority.Input);
                    }
                }
            }
        }
        #endregion standard class members



        #region // control specific class members /////////////////////////////////////////////
        /// <summary>
        /// Drives one blink rectangle with a DispatcherTimer in one of two modes, chosen once in
        /// the constructor. With different on and off colours it toggles the fill between them once
        /// per period. With equal colours it fades that colour's alpha down and up at about 30
        /// ticks per second, holding at transparent for the fade pause after each fall.
        /// </summary>
        private class _BlinkingRectangle
        {
            public _BlinkingRectangle(Rectangle rect, Color colOn, Color colOff, double periodInMs = 1000, double fadePauseInMs = 500)
            {
                _Blinker = rect;

                _Timer = new DispatcherTimer();
                _PeriodMs = periodInMs;
                _FadePauseMs = fadePauseInMs;

                // Alpha step per 33 ms tick, so that one fade direction takes half of the period
                // left after the pause. With the defaults: (1000 - 500) / 2 = 250 ms = 0.25 s;
                // times 30 ticks per second gives 7.5 ticks; 256 / 7.5 ≈ 34.1 per tick.
                _Offset = (256.0 / (((_PeriodMs - _FadePauseMs) / 2.0) / 1000.0 * 30.0));
                _CurCol = colOn;
                ColorOn = colOn;
                ColorOff = colOff;
                // Toggle mode: the timer fires once per full period and _Tick swaps the fill
                // between ColorOn and ColorOff.
                if (colOff != colOn)
                {
                    _Timer.Interval = TimeSpan.FromMilliseconds(_PeriodMs);
                    _Timer.Tick += _Tick;
                }
                else
                {
                    // Fade mode starts one step above transparent and heading down, so the first
                    // tick reaches 0 and enters the pause. With the defaults the starting alpha is
                    // (byte)34.1 = 34.
                    _CurCol.A = (byte)_Offset;
                    _LoopOffset = _CurCol.A;
                    _IsUp = false;
                    // A fixed 33 ms interval gives roughly 30 ticks per second, the rate the step
                    // size in _Offset is computed for.
                    _Timer.Interval = TimeSpan.FromMilliseconds(33);// 30Hz as system minimum recommendation
                    _Timer.Tick += _Tick_Blink;
                }
            }

            /// <summary>
            /// True while the timer runs; the control's IsMasterBlinking, IsClientBlinking and
            /// IsSensorBlinking report this value.
            /// </summary>
            public bool IsEnabled()
            {
                return _Timer.IsEnabled;
            }

            /// <summary>
            /// Show paints the starting colour before the first tick, so the rectangle is visible
            /// at once rather than after one interval.
            /// </summary>
            public void StartBlink()
            {
                Show();
                _Timer.Start();
            }

            /// <summary>
            /// Stops the timer and leaves the rectangle visible, painted ColorOff in toggle mode or
            /// the current faded colour in fade mode; call Hide afterwards to make it disappear.
            /// </summary>
            public void StopBlink()
            {
                _Timer.Stop();
                Show();
            }

            /// <summary>
            /// Clears the fill and hides the rectangle; _StopBlink calls this after StopBlink when
            /// hideBlinker is true.
            /// </summary>
            public void Hide()
            {
                _Blinker.Fill = new SolidColorBrush(Colors.Transparent);
                _Blinker.Visibility = Visibility.Hidden;
            }

            public void Show()
            {
                // The colours are compared at call time. After a colour change makes them equal or
                // different, Show follows the new pair, even though the tick handler subscribed in
                // the constructor stays the same.
                if (ColorOn != ColorOff)
                {
                    _Blinker.Fill = new SolidColorBrush(ColorOff);
                }
                else
                {
                    _Blinker.Fill = new SolidColorBrush(_CurCol);
                }
                _Blinker.Visibility = Visibility.Visible;
            }

            /// <summary>
            /// Fade direction: true while the alpha rises toward 255, false while it falls toward
            /// 0.
            /// </summary>
            private bool _IsUp = true;
            private Rectangle _Blinker = null;
            private DispatcherTimer _Timer = null;
            private double _PeriodMs = 1000;
            /// <summary>
            /// Pause after a fade cycle
            /// </summary>
            private double _FadePauseMs = 500;
            public Color ColorOn = Colors.LightGreen;
            public Color ColorOff = Colors.DarkGreen;
            /// <summary>
            /// Colour painted in fade mode; only its alpha is stepped by _Tick_Blink. It is public
            /// so _ChangeBlinkColor can swap its RGB while keeping the alpha.
            /// </summary>
            public Color _CurCol = Colors.DarkGreen;
            /// <summary>
            /// Current alpha as a double between 0 and 255, copied into _CurCol.A after each step.
            /// </summary>
            private double _LoopOffset = 255;
            private double _Offset = 15;
            /// <summary>
            /// Milliseconds of pause counted so far, in the timer's nominal 33 ms steps rather than
            /// measured time.
            /// </summary>
            private int _CanPauseCounter = 0;
            /// <summary>
            /// Set when the fade reaches transparent; while it is true, fade ticks only count
            /// toward _FadePauseMs.
            /// </summary>
            private volatile bool _CanPause = false;

            /// <summary>
            /// Toggle-mode tick. The swap is posted asynchronously to the application dispatcher at
            /// Render priority, so the timer callback returns at once. Any brush colour other than
            /// ColorOn, such as ColorOff painted by Show, is turned into ColorOn.
            /// </summary>
            private void _Tick(object sender, EventArgs e)
            {
                Application.Current?.Dispatcher?.InvokeAsync(new Action(() =>
                 {
                     if (_Blinker == null) return;
                     // A zero period or interval leaves the fill unchanged.
                     if (_PeriodMs == 0 || _Timer.Interval == TimeSpan.FromMilliseconds(0)) return;

                     if ((_Blinker.Fill as SolidColorBrush).Color == ColorOn)
                     {
                         _Blinker.Fill = new SolidColorBrush(ColorOff);
                     }
                     else
                     {
                         _Blinker.Fill = new SolidColorBrush(ColorOn);
                     }

                 }), DispatcherPriority.Render);
            }

            /// <summary>
            /// Fade-mode tick, every 33 ms. With the defaults the alpha runs 0, 34, 68 … 238,
            /// clamps to 255 because 238 + 34.1 exceeds 255, falls 221, 187 … 17, clamps to 0
            /// because 17 - 34.1 is below 0, then waits 16 ticks (528 ms, the first count above
            /// 500) before rising again.
            /// </summary>
            private void _Tick_Blink(object sender, EventArgs e)
            {
                if (_CanPause)
                {
                    _CanPauseCounter += 33;
                    if (_CanPauseCounter > _FadePauseMs)
                    {
                        _CanPauseCounter = 0;
                        _CanPause = false;
                    }
                }
                else if (_Blinker != null)
                {
                    if (_PeriodMs == 0 || _Timer.Interval == TimeSpan.FromMilliseconds(0)) return;

                    // Top clamp: when one more step would pass 255, the alpha is set to 255 and
                    // the direction flips to falling.
                    if (_IsUp && (_LoopOffset + _Offset > 255))
                    {
                        _IsUp = false;
                        _LoopOffset = 255;
                        _CurCol.A = (byte)_LoopOffset;
                        _Blinker.Fill = new SolidColorBrush(_CurCol);
                    }
                    else if (!_IsUp && (_LoopOffset - _Offset < 0))
                    {
                        // Bottom clamp: the alpha is set to 0, the direction flips to rising, and
                        // _CanPause starts the hold at transparent.
                        _IsUp = true;
                        _LoopOffset = 0;
                        _CurCol.A = (byte)_LoopOffset;
                        _Blinker.Fill = new SolidColorBrush(_CurCol);
                        _CanPause = true;
                    }
                    else
                    {
                        if (_IsUp)
                        {
                            // The step is cast to a whole byte before it is added or subtracted,
                            // e.g. 34.1 becomes 34, while the clamp tests above use the unrounded
                            // step.
                            _LoopOffset += (byte)_Offset;
                        }
                        else
                        {
                            _LoopOffset -= (byte)_Offset;
                        }
                        _CurCol.A = (byte)_LoopOffset;
                        _Blinker.Fill = new SolidColorBrush(_CurCol);
                    }
                }
            }
        }
        #endregion control specific class members


        #region // view een events, (DependencyProperty, MouseLeftButtonDown, ...) ////////////////
        /// <summary>
        /// Text shown under the topology, e.g. "Connecting ..." from the constructor; ResetTopology
        /// clears it to an empty string.
        /// </summary>
        public static readonly DependencyProperty DescriptionProperty =
                    DependencyProperty.Register("Description", typeof(string), typeof(ConnectionScreenCtrl));

        /// <summary>
        /// CLR wrapper whose setter also raises PropertyChanged. Bindings and styles that set the
        /// dependency property directly go through SetValue and skip this setter.
        /// </summary>
        public string Description
        {
            get { return (string)GetValue(DescriptionProperty); }
            set
            {
                SetValue(DescriptionProperty, value);
                NotifyPropertyChanged("Description");
            }
        }

        /// <summary>
        /// Brush for the description text; ResetTopology sets it to solid black.
        /// </summary>
        public static readonly DependencyProperty DescriptionColorProperty =
                    DependencyProperty.Register("DescriptionColor", typeof(Brush), typeof(ConnectionScreenCtrl));

        public System.Windows.Media.Brush DescriptionColor
        {
            get { return (Brush)GetValue(DescriptionColorProperty); }
            set
            {
                SetValue(DescriptionColorProperty, value);
                NotifyPropertyChanged("DescriptionColor");
            }
        }

        /// <summary>
        /// The description text defaults to font size 21 until a caller sets another value.
        /// </summary>
        public static readonly DependencyProperty DescriptionFontSizeProperty =
            DependencyProperty.Register("DescriptionFontSize", typeof(double), typeof(ConnectionScreenCtrl), new PropertyMetadata(21.0));

        public double DescriptionFontSize
        {
            get { return (double)GetValue(DescriptionFontSizeProperty); }
            set
            {
                SetValue(DescriptionFontSizeProperty, value);
                NotifyPropertyChanged("DescriptionFontSize");
            }
        }

        /*************************************************************************************/
        /* Opacity */
        private double _InactiveOpaciy = 0.3;
        /// <summary>
        /// Opacity for a device image whose Tag is "Inactive". It is read when an image is added,
        /// changed or deactivated, so a new value does not restyle images already on screen.
        /// </summary>
        public double InactiveOpaciy
        {
            get { return _InactiveOpaciy; }
            set
            {
                _InactiveOpaciy = value;
                NotifyPropertyChanged("InactiveOpaciy");
            }
        }

        private double _ActiveOpaciy = 1.0;
        /// <summary>
        /// Opacity applied when a device is activated, or when its image is replaced while its Tag
        /// is "Active".
        /// </summary>
        public double ActiveOpaciy
        {
            get { return _ActiveOpaciy; }
            set
            {
                _ActiveOpaciy = value;
                NotifyPropertyChanged("ActiveOpaciy");
            }
        }

        private Color _ActiveConnectionColor = Colors.Green;
        /// <summary>
        /// Stroke colour for activated connections; used by ActivateSensor and by both
        /// Activate…Connection methods for good links.
        /// </summary>
        public Color ActiveConnectionColor
        {
            get { return _ActiveConnectionColor; }
            set
            {
                _ActiveConnectionColor = value;
                NotifyPropertyChanged("ActiveConnectionColor");
            }
        }

        private Color _InactiveConnectionColor = Colors.Red;
        /// <summary>
        /// Stroke colour applied by the Deactivate methods when a connection or its device is
        /// switched off.
        /// </summary>
        public Color InactiveConnectionColor
        {
            get { return _InactiveConnectionColor; }
            set
            {
                _InactiveConnectionColor = value;
                NotifyPropertyChanged("InactiveConnectionColor");
            }
        }

        private Color _BadConnectionColor = Colors.Red;
        /// <summary>
        /// Stroke colour used by the Activate…Connection methods when isBadConnection is set; only
        /// wireless connections use it.
        /// </summary>
        public Color BadConnectionColor
        {
            get { return _BadConnectionColor; }
            set
            {
                _BadConnectionColor = value;
                NotifyPropertyChanged("BadConnectionColor");
            }
        }

        /// <summary>
        /// Shared default for DeviceSetConfigurationColor, read once as each control is
        /// constructed.
        /// </summary>
        public static Color DefaultDeviceSetConfigLEDColor = Colors.Green;
        private Color _DeviceSetConfigurationColor = DefaultDeviceSetConfigLEDColor;
        public Color DeviceSetConfigurationColor
        {
            get { return _DeviceSetConfigurationColor; }
            set
            {
                _DeviceSetConfigurationColor = value;
                NotifyPropertyChanged("DeviceSetConfigurationColor");
            }
        }
        #endregion view een events, (DependencyProperty, MouseLeftButtonDown, ...)



        #region // view methods /////////////////////////////////////////////////////////////////
        /// <summary>
        /// Deletes all Master, Client and Sensor objects
        /// </summary>
        public void ResetTopology()
        {
            // Runs synchronously on the control's dispatcher at Render priority, so the grids,
            // canvases and all dictionaries are empty before UpdateTopology runs below.
            this.Dispatcher?.Invoke(new Action(() =>
              {
                  // block topology updates until finished
                  _IsUpdatingTopology = true;

                  // Row definitions are cleared along with the children, so the next Add call
                  // starts again at row 0.
                  MasterGrid.Children.Clear();
                  MasterGrid.RowDefinitions.Clear();
                  MasterClientConnectionCanvas.Children.Clear();
                  ClientGrid.Children.Clear();
                  ClientGrid.RowDefinitions.Clear();
                  ClientSensorConnectionCanvas.Children.Clear();
                  SensorGrid.Children.Clear();
                  SensorGrid.RowDefinitions.Clear();

                  _IsUpdatingTopology = false;

                  Description = "";
                  DescriptionColor = new SolidColorBrush(Colors.Black);

                  // Dictionaries are cleared together with the visuals, because the Add methods
                  // refuse a name that is still a key, and a leftover entry would block re-adding
                  // that device.
                  _MasterImages.Clear();

                  _MasterClientConnectionLines.Clear();
                  _MasterClientConnectionLinesTypes.Clear();

                  // Each timer is stopped before its blinker is dropped; a started DispatcherTimer
                  // keeps ticking and repainting its rectangle until it is stopped.
                  foreach (var blinker in _MasterClientConnectionBlinkers.Values) blinker?.StopBlink();
                  _MasterClientConnectionBlinkers.Clear();
                  _MasterClientConnectionBlinkBoxes.Clear();

                  _ClientImages.Clear();

                  _ClientSensorConnectionLines.Clear();
                  _ClientSensorConnectionLinesTypes.Clear();

                  foreach (var blinker in _MasterClientBlinkers.Values) blinker?.StopBlink();
                  _MasterClientBlinkers.Clear();
                  _ClientBlinkBoxes.Clear();

                  _SensorImages.Clear();

                  foreach (var blinker in _ClientSensorBlinkers.Values) blinker?.StopBlink();
                  _ClientSensorBlinkers.Clear();
                  _SensorBlinkBoxes.Clear();
              }), DispatcherPriority.Render);
            // _IsUpdatingTopology is false again by now, so UpdateTopology goes ahead and lays out
            // the now empty columns.
            UpdateTopology();
        }

        /// <summary>
        /// Triggers a update of connecion line spacing in current grids (Master, Clients, Sensors)
        /// </summary>
        public void UpdateTopology(Grid Grid = null)
        {
            // While ResetTopology is clearing the grids, layout requests are skipped.
            if (_IsUpdatingTopology) return;
            // With no grid given, all three grids are respaced and then both line canvases are
            // updated. With a grid given, the other two grids are respaced before the lines; the
            // named grid itself is not respaced by this call.
            if (Grid == null)
            {
                _UpdateTopology();
                _UpdateGridLineSpacing();
            }
            else if (Grid.Equals(MasterGrid))
            {
                _UpdateGridLineSpacing(ClientGrid);
                _UpdateGridLineSpacing(SensorGrid);
                _UpdateGridLineSpacing();
            }
            else if (Grid.Equals(ClientGrid))
            {
                _UpdateGridLineSpacing(MasterGrid);
                _UpdateGridLineSpacing(SensorGrid);
                _UpdateGridLineSpacing();
            }
            else if (Grid.Equals(SensorGrid))
            {
                _UpdateGridLineSpacing(MasterGrid);
                _UpdateGridLineSpacing(ClientGrid);
                _UpdateGridLineSpacing();
            }
        }

        // thread safeness
        private bool _IsUpdatingTopology = false;

        /// <summary>
        /// Height available for the device columns: the control's height minus the description text
        /// and a 30 unit margin, clamped at 0. Example: 400 - 28 - 30 = 342.
        /// </summary>
        public double DisplayElementHeight
        {
            get
            {
                double h = this.ActualHeight - DescriptionText.ActualHeight - 30;
                if (h < 0) return 0;
                else return h;
            }
        }

        /// <summary>
        /// Width available for the columns: the control's full ActualWidth.
        /// </summary>
        public double DisplayElementWidth
        {
            get
            {
                return this.ActualWidth;
            }
        }
        /// <summary>
        /// Raises the display-size notifications first, so bindings can resize the grids, then
        /// recomputes the image centres in all three grids. It does not move the lines; callers
        /// follow it with _UpdateGridLineSpacing().
        /// </summary>
        private void _UpdateTopology()
        {
            // update height and width of display
            NotifyPropertyChanged("DisplayElementHeight");
            NotifyPropertyChanged("DisplayElementWidth");
            // update all rows
            _UpdateGridLineSpacing(MasterGrid);
            _UpdateGridLineSpacing(ClientGrid);
            _UpdateGridLineSpacing(SensorGrid);
        }
        /// <summary>
        /// Parameterless overload: refreshes the display-size notifications and moves every line
        /// end onto the stored image centres. It reads the centres that the per-grid overload
        /// stores, so it runs after that overload.
        /// </summary>
        private void _UpdateGridLineSpacing()
        {
            // update height and width of display
            NotifyPropertyChanged("DisplayElementHeight");
            NotifyPropertyChanged("DisplayElementWidth");
            // Update connection lines
            _UpdateMasterClientConnectionLines();
            _UpdateClientSensorConnectionLines();
        }
        /// <summary>
        /// Tallest of the three column grids. Every column spaces its images over this same height,
        /// so rows line up across columns.
        /// </summary>
        private double _GetMaxGridHeight()
        {
            return Math.Max(MasterGrid.ActualHeight, Math.Max(ClientGrid.ActualHeight, SensorGrid.ActualHeight));
        }
        /// <summary>
        /// Computes the vertical centre of each image in the grid and stores it under the image's
        /// Name in that grid's centre dictionary. Each image gets an equal slot of maxHeight /
        /// nElems, and the spare space is split above and below it. Example: maxHeight 300 and
        /// three images 60 high give slots of 100, spacing 20 and centres at 50, 150 and 250.
        /// </summary>
        private void _UpdateGridLineSpacing(Grid grid)
        {
            int nElems = grid.Children.Count / 2; // since rects and images are added in turn, half of all elements are images
            double maxHeight = _GetMaxGridHeight();
            // Nothing is stored while no grid has a height yet, e.g. before the first layout pass.
            if (maxHeight <= 0) return;// skip
            // Runs synchronously on the dispatcher at Render priority. The type test skips blink
            // rectangles, so only images advance actY.
            this.Dispatcher.Invoke(new Action(() =>
           {
               double actY = 0;
               double imH = 0;
               for (int i = 0; i < grid.Children.Count; i++)
               {
                   if (grid.Children[i].GetType().Equals(typeof(Image)))
                   {
                       imH = ((Image)grid.Children[i]).ActualHeight;

                       // When an image is taller than its slot the spacing becomes negative, and
                       // its centre moves up by the overlap.
                       double lineSpacing = (maxHeight / (double)nElems - imH) / 2.0;
                       actY += lineSpacing;

                       if (grid == MasterGrid)
                       {
                           _MasterImageYCenters[((Image)grid.Children[i]).Name] = (actY + (imH / 2.0)); // store y coordinate of imageCenter
                       }
                       else if (grid == ClientGrid)
                       {
                           _ClientImageYCenters[((Image)grid.Children[i]).Name] = (actY + (imH / 2.0)); // store y coordinate of imageCenter
                       }
                       else if (grid == SensorGrid)
                       {
                           _SensorImageYCenters[((Image)grid.Children[i]).Name] = (actY + (imH / 2.0)); // store y coordinate of imageCenter
                       }

                       actY += imH;
                       actY += lineSpacing;
                   }
               }

               // Forces a synchronous layout pass of the whole display once the centres are
               // stored.
               DisplayGrid.UpdateLayout();
           }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Moves both ends of every master–client line: Y1 onto its master's stored centre and Y2
        /// onto its client's. The X ends come from the bindings set in ConnectMasterWithClient.
        /// </summary>
        private void _UpdateMasterClientConnectionLines()
        {
            // Returns without work while there are no lines, or while either end column has no
            // stored centres yet, e.g. before the first layout.
            if (MasterClientConnectionCanvas.Children.Count <= 0) return;
            if (_MasterImageYCenters.Count <= 0) return;
            if (_ClientImageYCenters.Count <= 0) return;

            this.Dispatcher.Invoke(new Action(() =>
            {
                if (MasterClientConnectionCanvas.Children.Count > 0)
                {
                    for (int i = 0; i < MasterClientConnectionCanvas.Children.Count; i++)
                    {
                        // The line name is "master_client", so part 0 names the master image and
                        // part 1 the client image. Both must already have a stored centre, because
                        // the dictionary indexer is used for the lookup.
                        string lineName = ((Line)MasterClientConnectionCanvas.Children[i]).Name;
                        string[] nameStrings = lineName.Split(_Delimiter);
                        string masterName = nameStrings[0];
                        string clientName = nameStrings[1];
                        ((Line)MasterClientConnectionCanvas.Children[i]).Y1 = _MasterImageYCenters[masterName];
                        ((Line)MasterClientConnectionCanvas.Children[i]).Y2 = _ClientImageYCenters[clientName];
                    }
                }
                else
                {
                    MasterClientConnectionColumn.Width = new GridLength(0);
                }
                MasterClientConnectionCanvas.UpdateLayout();
            }), DispatcherPriority.Render);
        }
        /// <summary>
        /// Same as the master–client update, but for the client–sensor canvas: Y1 goes to the
        /// client's centre and Y2 to the sensor's, with names taken from "client_sensor".
        /// </summary>
        private void _UpdateClientSensorConnectionLines()
        {
            if (ClientSensorConnectionCanvas.Children.Count <= 0) return;
            if (_ClientImageYCenters.Count <= 0) return;
            if (_SensorImageYCenters.Count <= 0) return;

            this.Dispatcher.Invoke(new Action(() =>
            {
                if (ClientSensorConnectionCanvas.Children.Count > 0)
                {
                    for (int i = 0; i < ClientSensorConnectionCanvas.Children.Count; i++)
                    {
                        string lineName = ((Line)ClientSensorConnectionCanvas.Children[i]).Name;
                        string[] nameStrings = lineName.Split(_Delimiter);
                        string clientName = nameStrings[0];
                        string sensorName = nameStrings[1];
                        ((Line)ClientSensorConnectionCanvas.Children[i]).Y1 = _ClientImageYCenters[clientName];
                        ((Line)ClientSensorConnectionCanvas.Children[i]).Y2 = _SensorImageYCenters[sensorName];
                    }
                }
                ClientSensorConnectionCanvas.UpdateLayout();
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Removes one device image and its blink rectangle from their column grid, drops their
        /// dictionary entries and deletes the row they used, so later rows close the gap. The
        /// element's parent grid selects the column. Masters are looked up by the number in the
        /// name, clients and sensors by the full name, and the blink rectangle is found by the
        /// image name in every branch.
        /// </summary>
        private void _ReferenceElementRemoveEvent(FrameworkElement elem)
        {
            // Used only in the master branch, whose image dictionary is keyed by number.
            int devIdx = IdFromElementName(elem.Name);
            this.Dispatcher?.Invoke(new Action(() =>
            {
                if (((Grid)elem.Parent).Equals(MasterGrid))
                {
                    int imgRow = -1;
                    FrameworkElement img = null;
                    if (_MasterImages.TryGetValue(devIdx, out img))
                    {
                        // The row is read before removal, because AddMaster put the image and its
                        // blink rectangle into the same row.
                        imgRow = Grid.GetRow(img);
                        if (typeof(Grid).Equals(img.Parent.GetType()))
                        {
                            ((Grid)img.Parent).Children.Remove(img);
                            _MasterImages.Remove(devIdx);
                        }
                    }
                    // Removes the row the image sat in. Rows after it shift up one index, and
                    // children in those rows are moved up with them.
                    if (imgRow >= 0 && imgRow < MasterGrid.RowDefinitions.Count)
                    {
                        MasterGrid.RowDefinitions.RemoveAt(imgRow);
                        _ShiftRowsUp(MasterGrid, imgRow);
                    }
                    // The blinker's timer is stopped and its entry dropped before the rectangle
                    // leaves the grid.
                    int boxRow = -1;
                    Rectangle blinkBox = null;
                    if (_MasterClientConnectionBlinkBoxes.TryGetValue(elem.Name, out blinkBox))
                    {
                        if (_MasterClientConnectionBlinkers.ContainsKey(blinkBox.Name))
                        {
                            _MasterClientConnectionBlinkers[blinkBox.Name]?.StopBlink();
                            _MasterClientConnectionBlinkers.Remove(blinkBox.Name);
                        }
                        boxRow = Grid.GetRow(blinkBox);
                        if (typeof(Grid).Equals(blinkBox.Parent.GetType()))
                        {
                            ((Grid)blinkBox.Parent).Children.Remove(blinkBox);
                            _MasterClientConnectionBlinkBoxes.Remove(elem.Name);
                        }
                    }
                    // Image and box normally share a row that is already gone at this point. This
                    // second removal only runs if they were found in different rows, or if the
                    // image was missing.
                    if (boxRow != imgRow && boxRow >= 0 && boxRow < MasterGrid.RowDefinitions.Count)
                    {
                        MasterGrid.RowDefinitions.RemoveAt(boxRow);
                        _ShiftRowsUp(MasterGrid, boxRow);
                    }
                }
                else if (((Grid)elem.Parent).Equals(ClientGrid))
                {
                    // Client branch: the same steps as for masters, with images keyed by client
                    // name and blinkers held in _MasterClientBlinkers.
                    int imgRow = -1;
                    FrameworkElement img = null;
                    if (_ClientImages.TryGetValue(elem.Name, out img))
                    {
                        imgRow = Grid.GetRow(img);
                        if (typeof(Grid).Equals(img.Parent.GetType()))
                        {
                            ((Grid)img.Parent).Children.Remove(img);
                            _ClientImages.Remove(elem.Name);
                        }
                    }
                    if (imgRow >= 0 && imgRow < ClientGrid.RowDefinitions.Count)
                    {
                        ClientGrid.RowDefinitions.RemoveAt(imgRow);
                        _ShiftRowsUp(ClientGrid, imgRow);
                    }
                    int boxRow = -1;
                    Rectangle blinkBox = null;
                    if (_ClientBlinkBoxes.TryGetValue(elem.Name, out blinkBox))
                    {
                        if (_MasterClientBlinkers.ContainsKey(blinkBox.Name))
                        {
                            _MasterClientBlinkers[blinkBox.Name]?.StopBlink();
                            _MasterClientBlinkers.Remove(blinkBox.Name);
                        }
                        boxRow = Grid.GetRow(blinkBox);
                        if (typeof(Grid).Equals(blinkBox.Parent.GetType()))
                        {
                            ((Grid)blinkBox.Parent).Children.Remove(blinkBox);
                            _ClientBlinkBoxes.Remove(elem.Name);
                        }
                    }
                    if (boxRow != imgRow && boxRow >= 0 && boxRow < ClientGrid.RowDefinitions.Count)
                    {
                        ClientGrid.RowDefinitions.RemoveAt(boxRow);
                        _ShiftRowsUp(ClientGrid, boxRow);
                    }
                }
                else if (((Grid)elem.Parent).Equals(SensorGrid))
                {
                    // Sensor branch: the same steps, with blinkers held in _ClientSensorBlinkers.
                    int imgRow = -1;
                    FrameworkElement img = null;
                    if (_SensorImages.TryGetValue(elem.Name, out img))
                    {
                        imgRow = Grid.GetRow(img);
                        if (typeof(Grid).Equals(img.Parent.GetType()))
                        {
                            ((Grid)img.Parent).Children.Remove(img);
                            _SensorImages.Remove(elem.Name);
                        }
                    }
                    if (imgRow >= 0 && imgRow < SensorGrid.RowDefinitions.Count)
                    {
                        SensorGrid.RowDefinitions.RemoveAt(imgRow);
                        _ShiftRowsUp(SensorGrid, imgRow);
                    }
                    int boxRow = -1;
                    Rectangle blinkBox = null;
                    if (_SensorBlinkBoxes.TryGetValue(elem.Name, out blinkBox))
                    {
                        if (_ClientSensorBlinkers.ContainsKey(blinkBox.Name))
                        {
                            _ClientSensorBlinkers[blinkBox.Name]?.StopBlink();
                            _ClientSensorBlinkers.Remove(blinkBox.Name);
                        }
                        boxRow = Grid.GetRow(blinkBox);
                        if (typeof(Grid).Equals(blinkBox.Parent.GetType()))
                        {
                            ((Grid)blinkBox.Parent).Children.Remove(blinkBox);
                            _SensorBlinkBoxes.Remove(elem.Name);
                        }
                    }
                    if (boxRow != imgRow && boxRow >= 0 && boxRow < SensorGrid.RowDefinitions.Count)
                    {
                        SensorGrid.RowDefinitions.RemoveAt(boxRow);
                        _ShiftRowsUp(SensorGrid, boxRow);
                    }
                }
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Moves every child below the removed row up by one. Example: with rows 0 to 3 and row 1
        /// removed, children in rows 2 and 3 move to 1 and 2. Children still in the removed row
        /// keep their index, so they must be removed before this call.
        /// </summary>
        private static void _ShiftRowsUp(Grid grid, int removedRow)
        {
            foreach (UIElement child in grid.Children)
            {
                int row = Grid.GetRow(child);
                if (row > removedRow) Grid.SetRow(child, row - 1);
            }
        }

        /// <summary>
        /// Removes a connection line from its canvas and drops its entries from the matching line
        /// and connection-type dictionaries; the parent canvas picks the pair. Devices are not
        /// touched.
        /// </summary>
        private void _ReferenceLineRemoveEvent(Line line)
        {
            this.Dispatcher?.Invoke(new Action(() =>
            {
                if (((Canvas)line.Parent).Equals(MasterClientConnectionCanvas))
                {
                    _MasterClientConnectionLines.Remove(line.Name);
                    _MasterClientConnectionLinesTypes.Remove(line.Name);
                    MasterClientConnectionCanvas.Children.Remove(line);
                }
                else if (((Canvas)line.Parent).Equals(ClientSensorConnectionCanvas))
                {
                    _ClientSensorConnectionLines.Remove(line.Name);
                    _ClientSensorConnectionLinesTypes.Remove(line.Name);
                    ClientSensorConnectionCanvas.Children.Remove(line);
                }
            }), DispatcherPriority.Render);
        }
        #endregion view methods



        #region // master methods ////////////////////////////////////////////////////////////
        // class attributes
        private Dictionary<int, FrameworkElement> _MasterImages = new Dictionary<int, FrameworkElement>();
        /// <summary>
        /// Blink rectangle for each master, keyed by the master element name (e.g. "Master3"), not
        /// by number.
        /// </summary>
        private Dictionary<string, Rectangle> _MasterClientConnectionBlinkBoxes = new Dictionary<string, Rectangle>();
        /// <summary>
        /// Running blinkers for master rectangles, keyed by rectangle name (e.g. "Master3Blinker");
        /// an entry exists only between a blink start and its stop.
        /// </summary>
        private Dictionary<string, _BlinkingRectangle> _MasterClientConnectionBlinkers = new Dictionary<string, _BlinkingRectangle>();
        /// <summary>
        /// Click subscribers for master images, combined and removed through OnClickedMaster and
        /// invoked by _OnControl_MouseLeftButtonDown.
        /// </summary>
        private DeviceClickedEvent _OnClickedMaster;

        // method helpers

        public static string MasterElementNameFromId(int devIdx)
        {
            // Example: 3 gives "Master3". This name is used as the image name, as the stem of the
            // blink rectangle's name, and as the first part of master–client line names.
            return MASTER_KEY_PREFIX + devIdx.ToString();
        }

        /// <summary>
        /// Returns the first run of decimal digits in the name as a number, e.g. "Master12" gives
        /// 12 and "Client7Blinker" gives 7. An empty name returns -1, and so does a name without
        /// digits (int.Parse of the empty match throws) or with digits too large for an int.
        /// </summary>
        public static int IdFromElementName(string elemName)
        {
            try
            {
                if (elemName.Length == 0)
                    return -1;

                string s = Regex.Match(elemName, @"\d+").Value;
                return int.Parse(s);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// Numbers of all masters currently shown, returned as a new list.
        /// </summary>
        public List<int> GetMasterElementIds()
        {
            return _MasterImages.Keys.ToList();
        }

        /// <summary>
        /// True only if the master has a running blinker whose ColorOn equals blinkColor. The
        /// lookup goes from the master name to its blink rectangle, then to the blinker keyed by
        /// that rectangle's name. It runs synchronously on the control's dispatcher, so the
        /// dictionaries are read on the UI thread.
        /// </summary>
        public bool IsMasterBlinking(int masterId, Color blinkColor)
        {
            bool ret = false;
            var name = MasterElementNameFromId(masterId);
            this.Dispatcher?.Invoke(new Action(() =>
            {
                if (_MasterClientConnectionBlinkBoxes.ContainsKey(name))
                {
                    string elementName = _MasterClientConnectionBlinkBoxes[name].Name;
                    if (_MasterClientConnectionBlinkers.ContainsKey(elementName))
                    {
                        if (_MasterClientConnectionBlinkers[elementName].ColorOn == blinkColor)
                        {
                            ret = _MasterClientConnectionBlinkers[elementName].IsEnabled();
                        }
                    }
                }
            }), DispatcherPriority.Normal);
            return ret;
        }

        /// <summary>
        /// The same lookup without the colour test: true while any blinker for this master is
        /// running.
        /// </summary>
        public bool IsMasterBlinking(int masterId)
        {
            bool ret = false;
            var name = MasterElementNameFromId(masterId);
            this.Dispatcher?.Invoke(new Action(() =>
            {
                if (_MasterClientConnectionBlinkBoxes.ContainsKey(name))
                {
                    string elementName = _MasterClientConnectionBlinkBoxes[name].Name;
                    if (_MasterClientConnectionBlinkers.ContainsKey(elementName))
                    {
                        ret = _MasterClientConnectionBlinkers[elementName].IsEnabled();
                    }
                }
            }), DispatcherPriority.Normal);
            return ret;
        }

        /// <summary>
        /// Does nothing while the master already blinks, whatever its colours; use
        /// ChangeMasterBlinkColor to recolour a running blink. _Blink also starts nothing unless
        /// the master's Tag is "Active".
        /// </summary>
        public void StartMasterBlink(int masterId, Color colOn, Color ColorOff, double periodInMs = 1000, double fadePauseInMs = 500)
        {
            if (IsMasterBlinking(masterId)) return;

            if (_MasterImages.ContainsKey(masterId))
            {
                _Blink((Image)_MasterImages[masterId], colOn, ColorOff, periodInMs, fadePauseInMs);
            }
        }

        /// <summary>
        /// With hideBlinker false the rectangle stays visible in its last colour after the timer
        /// stops; true also hides it.
        /// </summary>
        public void StopMasterBlink(int masterId, bool hideBlinker = false)
        {
            if (_MasterImages.ContainsKey(masterId))
            {
                _StopBlink((Image)_MasterImages[masterId], hideBlinker);
            }
        }

        /// <summary>
        /// Affects only a blinker that is already running; it keeps its current alpha and its mode.
        /// </summary>
        public void ChangeMasterBlinkColor(int masterId, Color colOn, Color colOff)
        {
            if (_MasterImages.ContainsKey(masterId))
            {
                _ChangeBlinkColor((Image)_MasterImages[masterId], colOn, colOff);
            }
        }

        /// <summary>
        /// Custom accessors store subscribers in _OnClickedMaster, so IsOnClickedMasterSubscribed
        /// and RemoveEventHandler can inspect and clear them.
        /// </summary>
        public event DeviceClickedEvent OnClickedMaster
        {
            add { _OnClickedMaster = (DeviceClickedEvent)Delegate.Combine(_OnClickedMaster, value); }
            remove { _OnClickedMaster = (DeviceClickedEvent)Delegate.Remove(_OnClickedMaster, value); }
        }

        public bool IsOnClickedMasterSubscribed { get { return _OnClickedMaster != null; } }

        /// <summary>
        /// Creates the image for master devIdx with Tag "Inactive" and InactiveOpaciy, adds a new
        /// star-sized row, and places a transparent blink rectangle, sized by bindings to the
        /// image, in the same row. Both elements and their dictionary entries are created
        /// synchronously on the dispatcher before UpdateTopology lays out the columns. A number
        /// already in _MasterImages, or a grid child already carrying that name, is ignored.
        /// </summary>
        public void AddMaster(int devIdx, BitmapSource image)
        {
            string name = MasterElementNameFromId(devIdx);

            if (image != null && name != null && name != "")
            {
                // not already added
                if (_MasterImages.ContainsKey(devIdx)) return;
                // not already added
                foreach (var master in MasterGrid.Children)
                {
                    if (((FrameworkElement)master).Name == name) return;
                }
                this.Dispatcher?.Invoke(new Action(() =>
                  {
                      // image
                      Image img = new Image
                      {
                          MaxWidth = image.PixelWidth,
                          MaxHeight = image.PixelHeight,
                          Source = image,
                          Name = name,
                          Tag = "Inactive",
                          Opacity = InactiveOpaciy,
                          DataContext = this,
                      };
                      Canvas.SetLeft(img, 0);
                      img.Stretch = Stretch.Uniform;
                      img.HorizontalAlignment = HorizontalAlignment.Stretch;
                      img.VerticalAlignment = VerticalAlignment.Stretch;
                      // Each device gets its own row of height 1*, so all rows of a column share
                      // its height equally.
                      RowDefinition r = new RowDefinition
                      {
                          Height = new GridLength(1, GridUnitType.Star)
                      };
                      MasterGrid.RowDefinitions.Add(r);

                      // event handlers
                      img.PreviewMouseLeftButtonDown += _OnControl_MouseLeftButtonDown;
                      ToolTip tooltip = new ToolTip();
                      tooltip.Content = FtdiCommunication.Properties.ConnectionScreenCtrl.ConnectionScreenMasterTooltip_NotFound_Text;
                      img.ToolTip = tooltip;
                      // High-quality scaling smooths the bitmap when Stretch.Uniform resizes it to
                      // fit the row.
                      RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

                      // blinker
                      System.Windows.Shapes.Rectangle blinkBox = new System.Windows.Shapes.Rectangle();
                      // Must equal name + _BlinkerName: _Blink keys new blinkers by that string,
                      // while _StopBlink and the blink queries use this rectangle's Name.
                      blinkBox.Name = name + _BlinkerName;
                      blinkBox.Fill = new SolidColorBrush(Colors.Transparent);
                      blinkBox.StrokeThickness = 2;
                      blinkBox.Stroke = new SolidColorBrush(Colors.Transparent);
                      blinkBox.HorizontalAlignment = HorizontalAlignment.Stretch;
                      blinkBox.VerticalAlignment = VerticalAlignment.Stretch;
                      // Width and height follow the image's rendered size, so the rectangle covers
                      // the same area as the image in their shared row.
                      blinkBox.SetBinding(Rectangle.WidthProperty, new Binding("ActualWidth")
                      {
                          Source = img,
                          UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                          Mode = BindingMode.OneWay
                      });
                      blinkBox.SetBinding(Rectangle.HeightProperty, new Binding("ActualHeight")
                      {
                          Source = img,
                          UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                          Mode = BindingMode.OneWay
                      });
                      blinkBox.SetBinding(Canvas.TopProperty, new Binding
                      {
                          Path = new PropertyPath(Canvas.TopProperty),
                          Source = img,
                          UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                          Mode = BindingMode.OneWay
                      });
                      blinkBox.SetBinding(Canvas.LeftProperty, new Binding
                      {
                          Path = new PropertyPath(Canvas.LeftProperty),
                          Source = img,
                          UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                          Mode = BindingMode.OneWay
                      });
                      RenderOptions.SetBitmapScalingMode(blinkBox, BitmapScalingMode.HighQuality);
                      MasterGrid.Children.Add(blinkBox);
                      // Count - 1 is the row added just above.
                      Grid.SetRow(blinkBox, MasterGrid.RowDefinitions.Count - 1);
                      if (MasterGrid.Children.Contains(blinkBox))
                      {
                          if (_MasterClientConnectionBlinkBoxes.ContainsKey(name))
                          {
                              _MasterClientConnectionBlinkBoxes[name] = blinkBox;

                          }
                          else
                          {
                              _MasterClientConnectionBlinkBoxes.Add(name, blinkBox);

                          }
                      }

                      // add after blink box since event handling uses rendering ordering
                      MasterGrid.Children.Add(img);
                      // Same row as the blink rectangle; _ReferenceElementRemoveEvent relies on
                      // this when it deletes one row for both elements.
                      Grid.SetRow(img, MasterGrid.RowDefinitions.Count - 1);
                      if (MasterGrid.Children.Contains(img))
                      {
                          if (_MasterImages.ContainsKey(devIdx))
                          {
                              _MasterImages[devIdx] = img;
                          }
                          else
                          {
                              _MasterImages.Add(devIdx, img);
                          }
                      }
                  }), DispatcherPriority.Render);

                // update topology
                UpdateTopology();
            }
        }

        /// <summary>
        /// Swaps the bitmap of an existing master, re-applies the opacity that matches its Tag,
        /// then lays out the columns again. An unknown number only triggers the layout update.
        /// </summary>
        public void ChangeMasterImage(int devIdx, BitmapSource image)
        {
            if (image != null)
            {
                this.Dispatcher?.Invoke(new Action(() =>
                  {
                      FrameworkElement img = null;
                      if (_MasterImages.TryGetValue(devIdx, out img))
                      {
                          ((Image)img).Source = image;
                          if (img.Tag.ToString().Equals("Active"))
                          {
                              img.Opacity = ActiveOpaciy;
                          }
                          else
                          {
                              img.Opacity = InactiveOpaciy;
                          }
                          img.UpdateLayout();
                      }
                      UpdateTopology();
                      MasterGrid.UpdateLayout();
                  }), DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// Sets the mouse cursor shown over the master image. An unknown number changes nothing but
        /// still triggers a layout update.
        /// </summary>
        public void SetMasterCursor(int devIdx, Cursor cursor)
        {
            this.Dispatcher?.Invoke(new Action(() =>
            {
                FrameworkElement img = null;
                if (_MasterImages.TryGetValue(devIdx, out img))
                {
                    img.Cursor = cursor;
                    img.UpdateLayout();
                }
                UpdateTopology();
                MasterGrid.UpdateLayout();
            }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Replaces the image's tooltip with a new one holding the text. Unlike most methods here
        /// it runs on Application.Current's dispatcher, at the default priority of Invoke.
        /// </summary>
        public void SetMasterToolTip(int devIdx, string toolTipText)
        {
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                FrameworkElement img = null;
                if (_MasterImages.TryGetValue(devIdx, out img))
                {
                    ToolTip tooltip = new ToolTip();
                    tooltip.Content = toolTipText;
                    img.ToolTip = tooltip;
                    img.UpdateLayout();
                }
            }));
        }

        /// <summary>
        /// Removes the master, every client it links to, those clients' sensors and sensor lines,
        /// and the master–client lines, as RemoveClient does for one client.
        /// </summary>
        public void RemoveMaster(int devIdx)
        {
            // Each child collection is copied with ToList before looping, because the remove calls
            // below take elements out of those collections. Only the master image carries this
            // exact name; its blink rectangle's name ends in the blinker suffix.
            string name = MasterElementNameFromId(devIdx);
            foreach (UIElement master in MasterGrid.Children.Cast<UIElement>().ToList())
            {
                if (((FrameworkElement)master).Name == name)
                { // find master object
                    foreach (UIElement conn in MasterClientConnectionCanvas.Children.Cast<UIElement>().ToList())
                    { // find connection lines containing master
                        if (typeof(Line).Equals(conn.GetType()))
                        {
                            string[] connName = ((Line)conn).Name.Split(_Delimiter);
                            string mastName = connName[0];
                            string clntName = connName[1];
                            // Lines are named "master_client", so part 0 picks out this master's
                            // lines and part 1 names the client at the other end.
                            if (mastName == name)
                            { // connection to specified master found,...
                                foreach (UIElement clnt in ClientGrid.Children.Cast<UIElement>().ToList())
                                { // ... look for client...
                                    if (((FrameworkElement)clnt).Name == clntName)
                                    { // ... found!
                                        foreach (UIElement clntconn in ClientSensorConnectionCanvas.Children.Cast<UIElement>().ToList())
                                        { // find connection lines containing client
                                            if (typeof(Line).Equals(clntconn.GetType()))
                                            {
                                                connName = ((Line)clntconn).Name.Split(_Delimiter);
                                                string clnt1Name = connName[0];
                                                if (clnt1Name == clntName)
                                                { // connection to specified client found,...
                                                    foreach (UIElement sens in SensorGrid.Children.Cast<UIElement>().ToList())
                                                    { // ... look for sensor...
                                                        if (((FrameworkElement)sens).Name == connName[1])
                                                        { // ... found!
                                                            _ReferenceElementRemoveEvent((FrameworkElement)sens); // request sensor remove
                                                        }
                                                    }
                                                    _ReferenceLineRemoveEvent((Line)clntconn);// request connection line remove
                                                }
                                            }
                                        }
                                        _ReferenceElementRemoveEvent((FrameworkElement)clnt); // request client remove
                                    }
                                }
                                _ReferenceLineRemoveEvent((Line)conn);// request connection line remove
                            }
                        }
                    }
                    // The master is removed last, after every line and client that refers to it;
                    // UpdateTopology then respaces the columns.
                    _ReferenceElementRemoveEvent((FrameworkElement)master); // request master remove
                }
            }

            UpdateTopology();
        }

        /// <summary>
        /// True when the master image's Tag is "Active". False for unknown numbers, and when there
        /// is no Application.Current to run the check.
        /// </summary>
        public bool IsMasterActivated(int devIdx)
        {
            bool ret = false;
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                FrameworkElement img = null;
                if (_MasterImages.TryGetValue(devIdx, out img))
                {
                    if (img.Tag.ToString().Equals("Active"))
                    {
                        ret = true;
                    }
                }
            }));
            return ret;
        }


        /// <summary>
        /// Marks the master active with full ActiveOpaciy and Tag "Active", which _Blink requires
        /// before it will start a blink. Its lines are not recoloured.
        /// </summary>
        public void ActivateMaster(int devIdx)
        {
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                FrameworkElement img = null;
                if (_MasterImages.TryGetValue(devIdx, out img))
                {
                    img.Opacity = ActiveOpaciy;
                    img.Tag = "Active";
                    img.UpdateLayout();
                }
            }));
        }

        /// <summary>
        /// Stops any blink and hides its rectangle before dimming the image and tagging it
        /// "Inactive"; lines to clients keep their state.
        /// </summary>
        public void DeactivateMaster(int devIdx)
        {
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                FrameworkElement img = null;
                if (_MasterImages.TryGetValue(devIdx, out img))
                {
                    StopMasterBlink(devIdx, true);
                    img.Opacity = InactiveOpaciy;
                    img.Tag = "Inactive";
                }
            }));
        }
        #endregion master methods



        #region // client methods /////////////////////////////////////////////////////////////
        // class attributes
        private Dictionary<string, FrameworkElement> _ClientImages = new Dictionary<string, FrameworkElement>();
        /// <summary>
        /// Blink rectangle for each client, keyed by client id.
        /// </summary>
        private Dictionary<string, Rectangle> _ClientBlinkBoxes = new Dictionary<string, Rectangle>();
        /// <summary>
        /// Running blinkers of client rectangles, keyed by rectangle name (client id + "Blinker").
        /// </summary>
        private Dictionary<string, _BlinkingRectangle> _MasterClientBlinkers = new Dictionary<string, _BlinkingRectangle>();
        private DeviceClickedEvent _OnClickedClient;

        /// <summary>
        /// Ids of all clients currently shown, returned as a new list.
        /// </summary>
        public List<string> GetClientElementNames()
        {
            return _ClientImages.Keys.ToList();
        }

        /// <summary>
        /// Like the master overload with a colour: true only for a running blinker whose ColorOn
        /// equals blinkColor. It is keyed by client id and runs on Application.Current's
        /// dispatcher.
        /// </summary>
        public bool IsClientBlinking(string clientId, Color blinkColor)
        {
            bool ret = false;
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                if (_ClientBlinkBoxes.ContainsKey(clientId))
                {
                    string connectionName = _ClientBlinkBoxes[clientId].Name;
                    if (_MasterClientBlinkers.ContainsKey(connectionName))
                    {
                        if (_MasterClientBlinkers[connectionName].ColorOn == blinkColor)
                        {
                            ret = _MasterClientBlinkers[connectionName].IsEnabled();
                        }
                    }
                }
            }));
            return ret;
        }

        /// <summary>
        /// True while a blinker for this client runs, whatever its colours.
        /// </summary>
        public bool IsClientBlinking(string clientId)
        {
            bool ret = false;
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                if (_ClientBlinkBoxes.ContainsKey(clientId))
                {
                    string connectionName = _ClientBlinkBoxes[clientId].Name;
                    if (_MasterClientBlinkers.ContainsKey(connectionName))
                    {
                        ret = _MasterClientBlinkers[connectionName].IsEnabled();
                    }
                }
            }));
            return ret;
        }

        /// <summary>
        /// Ignored while the client already blinks; _Blink starts nothing unless the client's Tag
        /// is "Active".
        /// </summary>
        public void StartClientBlink(string clientId, Color colOn, Color ColorOff, double periodInMs = 1000, double fadePauseInMs = 500)
        {
            if (IsClientBlinking(clientId)) return;

            if (_ClientImages.ContainsKey(clientId))
            {
                _Blink((Image)_ClientImages[clientId], colOn, ColorOff, periodInMs, fadePauseInMs);
            }
        }

        /// <summary>
        /// With hideBlinker true the rectangle is also hidden once its timer stops.
        /// </summary>
        public void StopClientBlink(string clientId, bool hideBlinker = false)
        {
            if (_ClientImages.ContainsKey(clientId))
            {
                _StopBlink((Image)_ClientImages[clientId], hideBlinker);
            }
        }

        /// <summary>
        /// Affects only a blinker that is already running; its alpha and mode are kept.
        /// </summary>
        public void ChangeClientBlinkColor(string clientId, Color colOn, Color colOff)
        {
            if (_ClientImages.ContainsKey(clientId))
            {
                _ChangeBlinkColor((Image)_ClientImages[clientId], colOn, colOff);
            }
        }

        /// <summary>
        /// Subscribers are stored in _OnClickedClient and called with the client id as the name.
        /// </summary>
        public event DeviceClickedEvent OnClickedClient
        {
            add { _OnClickedClient = (DeviceClickedEvent)Delegate.Combine(_OnClickedClient, value); }
            remove { _OnClickedClient = (DeviceClickedEvent)Delegate.Remove(_OnClickedClient, value); }
        }

        public bool IsOnClickedClientSubscribed { get { return _OnClickedClient != null; } }

        /// <summary>
        /// Same construction as AddMaster, except that the id itself is the image name and
        /// dictionary key, and its blink rectangle is named id + "Blinker". Null, empty or already
        /// present ids are ignored.
        /// </summary>
        public void AddClient(string clientId, BitmapSource image)
        {
            if (image != null && clientId != null && clientId != "")
            {
                // not already added
                if (_ClientImages.ContainsKey(clientId)) return;
                // not already added
                foreach (var client in ClientGrid.Children)
                {
                    if (((FrameworkElement)client).Name == clientId) return;
                }
                this.Dispatcher?.Invoke(new Action(() =>
                   {
                       // image
                       Image img = new Image
                       {
                           MaxWidth = image.PixelWidth,
                           MaxHeight = image.PixelHeight,
                           Source = image,
                           Name = clientId,
                           Tag = "Inactive",
                           Opacity = InactiveOpaciy,
                           DataContext = this,
                       };
                       Canvas.SetLeft(img, 0);
                       img.Stretch = Stretch.Uniform;
                       img.HorizontalAlignment = HorizontalAlignment.Stretch;
                       img.VerticalAlignment = VerticalAlignment.Stretch;

                       RowDefinition r = new RowDefinition
                       {
                           Height = new GridLength(1, GridUnitType.Star)
                       };
                       ClientGrid.RowDefinitions.Add(r);

                       // event handlers
                       img.PreviewMouseLeftButtonDown += _OnControl_MouseLeftButtonDown;
                       ToolTip tooltip = new ToolTip();
                       tooltip.Content = FtdiCommunication.Properties.ConnectionScreenCtrl.ConnectionScreenClientTooltip_NotFound_Text;
                       img.ToolTip = tooltip;
                       RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

                       // blinker
                       System.Windows.Shapes.Rectangle blinkBox = new System.Windows.Shapes.Rectangle();
                       blinkBox.Name = clientId + _BlinkerName;
                       blinkBox.Fill = new SolidColorBrush(Colors.Transparent);
                       blinkBox.StrokeThickness = 2;
                       blinkBox.Stroke = new SolidColorBrush(Colors.Transparent);
                       blinkBox.HorizontalAlignment = HorizontalAlignment.Stretch;
                       blinkBox.VerticalAlignment = VerticalAlignment.Stretch;
                       blinkBox.SetBinding(Rectangle.WidthProperty, new Binding("ActualWidth")
                       {
                           Source = img,
                           UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                           Mode = BindingMode.OneWay
                       });
                       blinkBox.SetBinding(Rectangle.HeightProperty, new Binding("ActualHeight")
                       {
                           Source = img,
                           UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                           Mode = BindingMode.OneWay
                       });
                       blinkBox.SetBinding(Canvas.TopProperty, new Binding
                       {
                           Path = new PropertyPath(Canvas.TopProperty),
                           Source = img,
                           UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                           Mode = BindingMode.OneWay
                       });
                       blinkBox.SetBinding(Canvas.LeftProperty, new Binding
                       {
                           Path = new PropertyPath(Canvas.LeftProperty),
                           Source = img,
                           UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                           Mode = BindingMode.OneWay
                       });
                       RenderOptions.SetBitmapScalingMode(blinkBox, BitmapScalingMode.HighQuality);
                       ClientGrid.Children.Add(blinkBox);
                       Grid.SetRow(blinkBox, ClientGrid.RowDefinitions.Count - 1);
                       if (ClientGrid.Children.Contains(blinkBox))
                       {
                           if (_ClientBlinkBoxes.ContainsKey(clientId))
                           {
                               _ClientBlinkBoxes[clientId] = blinkBox;

                           }
                           else
                           {
                               _ClientBlinkBoxes.Add(clientId, blinkBox);

                           }
                       }

                       // add after blink box since event handling uses rendering ordering
                       ClientGrid.Children.Add(img);
                       Grid.SetRow(img, ClientGrid.RowDefinitions.Count - 1);
                       if (ClientGrid.Children.Contains(img))
                       {
                           if (_ClientImages.ContainsKey(clientId))
                           {
                               _ClientImages[clientId] = img;
                           }
                           else
                           {
                               _ClientImages.Add(clientId, img);
                           }
                       }
                   }), DispatcherPriority.Render);

                // update topology
                UpdateTopology();
            }
        }

        /// <summary>
        /// Same as ChangeMasterImage, but for a client id; a null image or an empty id is ignored.
        /// </summary>
        public void ChangeClientImage(string clientId, BitmapSource image)
        {
            if (image != null && clientId != null && clientId != "")
            {
                this.Dispatcher?.Invoke(new Action(() =>
                  {
                      FrameworkElement img = null;
                      if (_ClientImages.TryGetValue(clientId, out img))
                      {
                          ((Image)img).Source = image;
                          if (img.Tag.ToString().Equals("Active"))
                          {
                              img.Opacity = ActiveOpaciy;
                          }
                          else
                          {
                              img.Opacity = InactiveOpaciy;
                          }
                          img.UpdateLayout();
                      }
                      UpdateTopology();
                      ClientGrid.UpdateLayout();
                  }), DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// Sets the cursor over the client image and lays out the columns again; an empty id is
        /// ignored.
        /// </summary>
        public void SetClientCursor(string clientId, Cursor cursor)
        {
            if (clientId != null && clientId != "")
            {
                this.Dispatcher?.Invoke(new Action(() =>
                  {
                      FrameworkElement img = null;
                      if (_ClientImages.TryGetValue(clientId, out img))
                      {
                          img.Cursor = cursor;
                          img.UpdateLayout();
                      }
                      UpdateTopology();
                      ClientGrid.UpdateLayout();
                  }), DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// Replaces the client's tooltip on Application.Current's dispatcher; unknown ids change
        /// nothing.
        /// </summary>
        public void SetClientToolTip(string clientId, string toolTipText)
        {
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
             {
                 FrameworkElement img = null;
                 if (_ClientImages.TryGetValue(clientId, out img))
                 {
                     ToolTip tooltip = new ToolTip();
                     tooltip.Content = toolTipText;
                     img.ToolTip = tooltip;
                     img.UpdateLayout();
                 }
             }));
        }

        /// <summary>
        /// Removes every master–client line ending at this client first, matched on part 1 of the
        /// line name. It then removes the client's sensors and their client–sensor lines, then the
        /// client itself, and finally respaces the columns.
        /// </summary>
        public void RemoveClient(string clientId)
        {
            foreach (UIElement conn in MasterClientConnectionCanvas.Children.Cast<UIElement>().ToList())
            {
                if (typeof(Line).Equals(conn.GetType()))
                {
                    string[] connName = ((Line)conn).Name.Split(_Delimiter);
                    string clntName = connName[1];
                    if (clntName == clientId)
                    {
                        _ReferenceLineRemoveEvent((Line)conn);// request connection line remove
                    }
                }
            }
            // Copied with ToList because removals change the grid while it is being looped over.
            foreach (UIElement clnt in ClientGrid.Children.Cast<UIElement>().ToList())
            {
                if (((FrameworkElement)clnt).Name == clientId)
                { // find client object
                    foreach (UIElement clntconn in ClientSensorConnectionCanvas.Children.Cast<UIElement>().ToList())
                    { // find connection lines containing client
                        if (typeof(Line).Equals(clntconn.GetType()))
                        {
                            string[] connName = ((Line)clntconn).Name.Split(_Delimiter);
                            string clnt1Name = connName[0];
                            string clnt2Name = connName[1];
                            if (clnt1Name == clientId)
                            { // connection to specified client found,...
                                foreach (UIElement sens in SensorGrid.Children.Cast<UIElement>().ToList())
                                { // ... look for sensor...
                                    if (((FrameworkElement)sens).Name == clnt2Name)
                                    { // ... found!
                                        _ReferenceElementRemoveEvent((FrameworkElement)sens); // request sensor remove
                                    }
                                }
                                _ReferenceLineRemoveEvent((Line)clntconn);// request connection line remove
                            }
                        }
                    }
                    _ReferenceElementRemoveEvent((FrameworkElement)clnt); // request client remove
                }
            }

            UpdateTopology();
        }

        /// <summary>
        /// True when the client's Tag is "Active"; false for unknown ids.
        /// </summary>
        public bool IsClientActivated(string clientId)
        {
            bool ret = false;
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                FrameworkElement img = null;
                if (_ClientImages.TryGetValue(clientId, out img))
                {
                    if (img.Tag.ToString().Equals("Active"))
                    {
                        ret = true;
                    }
                }
            }));
            return ret;
        }

        /// <summary>
        /// Marks the client active without recolouring any of its lines.
        /// </summary>
        public void ActivateClient(string clientId)
        {
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
           {
               FrameworkElement img = null;
               if (_ClientImages.TryGetValue(clientId, out img))
               {
                   img.Opacity = ActiveOpaciy;
                   img.Tag = "Active";
                   img.UpdateLayout();
               }
           }));
        }

        /// <summary>
        /// Stops and hides the client's blink and dims it. Every master–client line whose name ends
        /// with "_" + id is recoloured as inactive, and every sensor on a client–sensor line
        /// starting with id + "_" is deactivated. Including the delimiter in the match keeps client
        /// "A1" from catching line "Master3_BA1".
        /// </summary>
        public void DeactivateClient(string clientId)
        {
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
           {
               FrameworkElement img = null;
               if (_ClientImages.TryGetValue(clientId, out img))
               {
                   StopClientBlink(clientId, true);
                   img.Opacity = InactiveOpaciy;
                   img.Tag = "Inactive";
                   // deactivate all connections
                   foreach (KeyValuePair<string, Line> conn in _MasterClientConnectionLines)
                   {
                       if (conn.Key.EndsWith(_Delimiter.ToString() + clientId))
                       {
                           Line connection = null;
                           if (_MasterClientConnectionLines.TryGetValue(conn.Key, out connection))
                           {
                               connection.Stroke = new SolidColorBrush(InactiveConnectionColor);
                               connection.Tag = "Inactive";
                           }
                       }
                   }
                   // deactivate all connected sensors
                   foreach (KeyValuePair<string, Line> conn in _ClientSensorConnectionLines)
                   {
                       if (conn.Key.StartsWith(clientId + _Delimiter.ToString()))
                       {
                           string[] cn = conn.Key.Split(_Delimiter);
                           string sensorId = cn[1];
                           // DeactivateSensor also stops that sensor's blink and dims its
                           // client–sensor lines.
                           DeactivateSensor(sensorId);
                       }
                   }
               }
           }));
        }
        #endregion client methods



        #region // sensor methods /////////////////////////////////////////////////////////////
        // class attributes
        private Dictionary<string, FrameworkElement> _SensorImages = new Dictionary<string, FrameworkElement>();
        /// <summary>
        /// Blink rectangle for each sensor, keyed by sensor id.
        /// </summary>
        private Dictionary<string, Rectangle> _SensorBlinkBoxes = new Dictionary<string, Rectangle>();
        /// <summary>
        /// Running blinkers of sensor rectangles, keyed by rectangle name (sensor id + "Blinker").
        /// </summary>
        private Dictionary<string, _BlinkingRectangle> _ClientSensorBlinkers = new Dictionary<string, _BlinkingRectangle>();
        private DeviceClickedEvent _OnClickedSensor;

        /// <summary>
        /// Ids of all sensors currently shown, returned as a new list.
        /// </summary>
        public List<string> GetSensorElementNames()
        {
            return _SensorImages.Keys.ToList();
        }

        /// <summary>
        /// True only for a running sensor blinker whose ColorOn equals blinkColor.
        /// </summary>
        public bool IsSensorBlinking(string sensorId, Color blinkColor)
        {
            bool ret = false;
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                if (_SensorBlinkBoxes.ContainsKey(sensorId))
                {
                    string connectionName = _SensorBlinkBoxes[sensorId].Name;
                    if (_ClientSensorBlinkers.ContainsKey(connectionName))
                    {
                        if (_ClientSensorBlinkers[connectionName].ColorOn == blinkColor)
                        {
                            ret = _ClientSensorBlinkers[connectionName].IsEnabled();
                        }
                    }
                }
            }));
            return ret;
        }

        /// <summary>
        /// True while a blinker for this sensor runs, whatever its colours.
        /// </summary>
        public bool IsSensorBlinking(string sensorId)
        {
            bool ret = false;
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                if (_SensorBlinkBoxes.ContainsKey(sensorId))
                {
                    string connectionName = _SensorBlinkBoxes[sensorId].Name;
                    if (_ClientSensorBlinkers.ContainsKey(connectionName))
                    {
                        ret = _ClientSensorBlinkers[connectionName].IsEnabled();
                    }
                }
            }));
            return ret;
        }

        /// <summary>
        /// Ignored while the sensor already blinks; _Blink starts nothing unless the sensor's Tag
        /// is "Active".
        /// </summary>
        public void StartSensorBlink(string sensorId, Color colOn, Color ColorOff, double periodInMs = 1000, double fadePauseInMs = 500)
        {
            if (IsSensorBlinking(sensorId)) return;

            if (_SensorImages.ContainsKey(sensorId))
            {
                _Blink((Image)_SensorImages[sensorId], colOn, ColorOff, periodInMs, fadePauseInMs);
            }
        }

        /// <summary>
        /// With hideBlinker true the rectangle is also hidden once its timer stops.
        /// </summary>
        public void StopSensorBlink(string sensorId, bool hideBlinker = false)
        {
            if (_SensorImages.ContainsKey(sensorId))
            {
                _StopBlink((Image)_SensorImages[sensorId], hideBlinker);
            }
        }

        /// <summary>
        /// Affects only a blinker that is already running.
        /// </summary>
        public void ChangeSensorBlinkColor(string sensorId, Color colOn, Color colOff)
        {
            if (_SensorImages.ContainsKey(sensorId))
            {
                _ChangeBlinkColor((Image)_SensorImages[sensorId], colOn, colOff);
            }
        }

        /// <summary>
        /// Subscribers are stored in _OnClickedSensor and called with the sensor id as the name.
        /// </summary>
        public event DeviceClickedEvent OnClickedSensor
        {
            add { _OnClickedSensor = (DeviceClickedEvent)Delegate.Combine(_OnClickedSensor, value); }
            remove { _OnClickedSensor = (DeviceClickedEvent)Delegate.Remove(_OnClickedSensor, value); }
        }

        public bool IsOnClickedSensorSubscribed { get { return _OnClickedSensor != null; } }

        /// <summary>
        /// Same construction as AddClient, in the sensor column; null, empty or already present ids
        /// are ignored.
        /// </summary>
        public void AddSensor(string sensorId, BitmapSource image)
        {
            if (image != null && sensorId != null && sensorId != "")
            {
                // not already added
                if (_SensorImages.ContainsKey(sensorId)) return;
                // not already added
                foreach (var sensor in SensorGrid.Children)
                {
                    if (((FrameworkElement)sensor).Name == sensorId) return;
                }
                this.Dispatcher?.Invoke(new Action(() =>
                   {
                       // image
                       Image img = new Image
                       {
                           MaxWidth = image.PixelWidth,
                           MaxHeight = image.PixelHeight,
                           Source = image,
                           Name = sensorId,
                           Tag = "Inactive",
                           Opacity = InactiveOpaciy,
                           DataContext = this,
                       };
                       Canvas.SetLeft(img, 0);
                       img.Stretch = Stretch.Uniform;
                       img.HorizontalAlignment = HorizontalAlignment.Stretch;
                       img.VerticalAlignment = VerticalAlignment.Stretch;
                       RowDefinition r = new RowDefinition
                       {
                           Height = new GridLength(1, GridUnitType.Star)
                       };
                       SensorGrid.RowDefinitions.Add(r);

                       // event handlers
                       img.PreviewMouseLeftButtonDown += _OnControl_MouseLeftButtonDown;
                       ToolTip tooltip = new ToolTip();
                       tooltip.Content = FtdiCommunication.Properties.ConnectionScreenCtrl.ConnectionScreenSensorTooltip_NotFound_Text;
                       img.ToolTip = tooltip;
                       RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.HighQuality);

                       // blinker
                       System.Windows.Shapes.Rectangle blinkBox = new System.Windows.Shapes.Rectangle();
                       blinkBox.Name = sensorId + _BlinkerName;
                       blinkBox.Fill = new SolidColorBrush(Colors.Transparent);
                       blinkBox.StrokeThickness = 2;
                       blinkBox.Stroke = new SolidColorBrush(Colors.Transparent);
                       blinkBox.HorizontalAlignment = HorizontalAlignment.Stretch;
                       blinkBox.VerticalAlignment = VerticalAlignment.Stretch;
                       blinkBox.SetBinding(Rectangle.WidthProperty, new Binding("ActualWidth")
                       {
                           Source = img,
                           UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                           Mode = BindingMode.OneWay
                       });
                       blinkBox.SetBinding(Rectangle.HeightProperty, new Binding("ActualHeight")
                       {
                           Source = img,
                           UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                           Mode = BindingMode.OneWay
                       });
                       blinkBox.SetBinding(Canvas.TopProperty, new Binding
                       {
                           Path = new PropertyPath(Canvas.TopProperty),
                           Source = img,
                           UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                           Mode = BindingMode.OneWay
                       });
                       blinkBox.SetBinding(Canvas.LeftProperty, new Binding
                       {
                           Path = new PropertyPath(Canvas.LeftProperty),
                           Source = img,
                           UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                           Mode = BindingMode.OneWay
                       });
                       RenderOptions.SetBitmapScalingMode(blinkBox, BitmapScalingMode.HighQuality);
                       SensorGrid.Children.Add(blinkBox);
                       Grid.SetRow(blinkBox, SensorGrid.RowDefinitions.Count - 1);
                       if (SensorGrid.Children.Contains(blinkBox))
                       {
                           if (_SensorBlinkBoxes.ContainsKey(sensorId))
                           {
                               _SensorBlinkBoxes[sensorId] = blinkBox;

                           }
                           else
                           {
                               _SensorBlinkBoxes.Add(sensorId, blinkBox);

                           }
                       }

                       // add after blink box since event handling uses rendering ordering
                       SensorGrid.Children.Add(img);
                       Grid.SetRow(img, SensorGrid.RowDefinitions.Count - 1);
                       if (SensorGrid.Children.Contains(img))
                       {
                           if (_SensorImages.ContainsKey(sensorId))
                           {
                               _SensorImages[sensorId] = img;
                           }
                           else
                           {
                               _SensorImages.Add(sensorId, img);
                           }
                       }
                   }), DispatcherPriority.Render);

                // update topology
                UpdateTopology();
            }
        }

        /// <summary>
        /// Same as ChangeClientImage, but for a sensor id.
        /// </summary>
        public void ChangeSensorImage(string sensorId, BitmapSource image)
        {
            if (image != null && sensorId != null && sensorId != "")
            {
                this.Dispatcher?.Invoke(new Action(() =>
                  {
                      FrameworkElement img = null;
                      if (_SensorImages.TryGetValue(sensorId, out img))
                      {
                          ((Image)img).Source = image;
                          if (img.Tag.ToString().Equals("Active"))
                          {
                              img.Opacity = ActiveOpaciy;
                          }
                          else
                          {
                              img.Opacity = InactiveOpaciy;
                          }
                          img.UpdateLayout();
                      }
                      UpdateTopology();
                      SensorGrid.UpdateLayout();
                  }), DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// Sets the cursor over the sensor image and lays out the columns again; an empty id is
        /// ignored.
        /// </summary>
        public void SetSensorCursor(string sensorId, Cursor cursor)
        {
            if (sensorId != null && sensorId != "")
            {
                this.Dispatcher?.Invoke(new Action(() =>
                  {
                      FrameworkElement img = null;
                      if (_SensorImages.TryGetValue(sensorId, out img))
                      {
                          img.Cursor = cursor;
                          img.UpdateLayout();
                      }
                      UpdateTopology();
                      SensorGrid.UpdateLayout();
                  }), DispatcherPriority.Render);
            }
        }

        /// <summary>
        /// Replaces the sensor's tooltip on Application.Current's dispatcher; unknown ids change
        /// nothing.
        /// </summary>
        public void SetSensorToolTip(string sensorId, string toolTipText)
        {
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                FrameworkElement img = null;
                if (_SensorImages.TryGetValue(sensorId, out img))
                {
                    ToolTip tooltip = new ToolTip();
                    tooltip.Content = toolTipText;
                    img.ToolTip = tooltip;
                    img.UpdateLayout();
                }
            }));
        }

        /// <summary>
        /// Deletes every client–sensor line whose second part is this sensor, then the sensor image
        /// with its rectangle and row, and respaces the columns.
        /// </summary>
        public void RemoveSensor(string sensorId)
        {
            foreach (UIElement clntconn in ClientSensorConnectionCanvas.Children.Cast<UIElement>().ToList())
            {
                if (typeof(Line).Equals(clntconn.GetType()))
                {
                    string[] connName = ((Line)clntconn).Name.Split(_Delimiter);
                    string clnt2Name = connName[1];
                    if (clnt2Name == sensorId)
                    {
                        _ReferenceLineRemoveEvent((Line)clntconn);// request connection line remove
                    }
                }
            }
            foreach (UIElement sens in SensorGrid.Children.Cast<UIElement>().ToList())
            {
                if (((FrameworkElement)sens).Name == sensorId)
                { // find sensor object
                    _ReferenceElementRemoveEvent((FrameworkElement)sens); // request sensor remove
                }
            }

            UpdateTopology();
        }

        /// <summary>
        /// True when the sensor's Tag is "Active"; false for unknown ids.
        /// </summary>
        public bool IsSensorActivated(string sensorId)
        {
            bool ret = false;
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                FrameworkElement img = null;
                if (_SensorImages.TryGetValue(sensorId, out img))
                {
                    if (img.Tag.ToString().Equals("Active"))
                    {
                        ret = true;
                    }
                }
            }));
            return ret;
        }


        /// <summary>
        /// Marks the sensor active. Unlike ActivateClient, it also recolours every client–sensor
        /// line ending in "_" + id with ActiveConnectionColor and tags those lines "Active",
        /// leaving their dash pattern as it was.
        /// </summary>
        public void ActivateSensor(string sensorId)
        {
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
           {
               FrameworkElement img = null;
               if (_SensorImages.TryGetValue(sensorId, out img))
               {
                   img.Opacity = ActiveOpaciy;
                   img.Tag = "Active";
                   img.UpdateLayout();
                   // activate connection
                   foreach (KeyValuePair<string, Line> conn in _ClientSensorConnectionLines)
                   {
                       if (conn.Key.EndsWith(_Delimiter.ToString() + sensorId))
                       {
                           Line connection = null;
                           if (_ClientSensorConnectionLines.TryGetValue(conn.Key, out connection))
                           {
                               connection.Stroke = new SolidColorBrush(ActiveConnectionColor);
                               connection.Tag = "Active";
                           }
                       }
                   }
               }
           }));
        }

        /// <summary>
        /// Stops and hides the sensor's blink, dims it, and recolours every client–sensor line
        /// ending in "_" + id as inactive.
        /// </summary>
        public void DeactivateSensor(string sensorId)
        {
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
         {
             FrameworkElement img = null;
             if (_SensorImages.TryGetValue(sensorId, out img))
             {
                 StopSensorBlink(sensorId, true);
                 img.Opacity = InactiveOpaciy;
                 img.Tag = "Inactive";
                 // deactivate all connections
                 foreach (KeyValuePair<string, Line> conn in _ClientSensorConnectionLines)
                 {
                     if (conn.Key.EndsWith(_Delimiter.ToString() + sensorId))
                     {
                         Line connection = null;
                         if (_ClientSensorConnectionLines.TryGetValue(conn.Key, out connection))
                         {
                             connection.Stroke = new SolidColorBrush(InactiveConnectionColor);
                             connection.Tag = "Inactive";
                         }
                     }
                 }
             }
         }));
        }
        #endregion sensor methods



        #region // Master <--> Client methods /////////////////////////////////////////////////////////////
        /// <summary>
        /// Stroke thickness of master–client lines, default 3. Each line binds to it, so one change
        /// restyles every line at once.
        /// </summary>
        public static readonly DependencyProperty MasterClientConnectionThicknessProperty =
                    DependencyProperty.Register("MasterClientConnectionThickness", typeof(double), typeof(ConnectionScreenCtrl), new PropertyMetadata(3.0));

        public double MasterClientConnectionThickness
        {
            get { return (double)GetValue(MasterClientConnectionThicknessProperty); }
            set
            {
                SetValue(MasterClientConnectionThicknessProperty, value);
                NotifyPropertyChanged("MasterClientConnectionThickness");
            }
        }

        // class attributes
        private Dictionary<string, Line> _MasterClientConnectionLines = new Dictionary<string, Line>();
        /// <summary>
        /// Connection type for each line name, read on activation to choose a dashed or solid
        /// stroke.
        /// </summary>
        private Dictionary<string, TypeOfConnection> _MasterClientConnectionLinesTypes = new Dictionary<string, TypeOfConnection>();

        /// <summary>
        /// Names of all master–client lines, each in the form "Master&lt;id&gt;_&lt;client&gt;",
        /// returned as a new list.
        /// </summary>
        public List<string> GetMasterClientConnectionElementNames()
        {
            return _MasterClientConnectionLines.Keys.ToList();
        }

        /// <summary>
        /// Creates a line named "Master&lt;id&gt;_&lt;client&gt;" on the master–client canvas,
        /// records it with its type, and calls UpdateTopology to place its ends. The call is
        /// ignored when that name already exists in either dictionary or on the canvas. X1 is 0 and
        /// X2 is bound to the width of the nearest enclosing Grid, so the line spans horizontally;
        /// Y1 and Y2 are set later from the stored image centres.
        /// </summary>
        public void ConnectMasterWithClient(int masterId, string clientId, TypeOfConnection typeOfConnection)
        {
            string masterStr = MasterElementNameFromId(masterId);
            if (clientId != null && clientId != "" && masterStr != null && masterStr != "")
            {
                string connectionName = masterStr + _Delimiter.ToString() + clientId;
                // not already added
                if (_MasterClientConnectionLines.ContainsKey(connectionName)) return;
                if (_MasterClientConnectionLinesTypes.ContainsKey(connectionName)) return;
                // Every canvas child is cast to Line, so the canvas is expected to hold nothing
                // but lines.
                foreach (Line connection in MasterClientConnectionCanvas.Children)
                {
                    if (connection.Name == connectionName) return;
                }
                this.Dispatcher?.Invoke(new Action(() =>
                   {
                       Line connection = new Line
                       {
                           Name = connectionName,
                           Tag = "Inactive",
                           Stroke = new SolidColorBrush(InactiveConnectionColor),
                           DataContext = this
                       };

                       if (typeOfConnection == TypeOfConnection.Wireless)
                       {
                           // Dash values are multiples of the stroke thickness, so {1, 1} draws
                           // dashes and gaps one thickness long each.
                           connection.StrokeDashArray = new DoubleCollection(new double[] { 1, 1 }); // dashed line
                       }

                       connection.Stroke = new SolidColorBrush(Colors.Red);
                       // Each new line gets a higher z-index than the lines already present, so
                       // newer lines are drawn on top.
                       Panel.SetZIndex(connection, MasterClientConnectionCanvas.Children.Count + 1);


                       connection.SetBinding(Line.StrokeThicknessProperty, new Binding("MasterClientConnectionThickness")
                       {
                           Source = this,
                           UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                           Mode = BindingMode.OneWay
                       });

                       // line positions bindings
                       connection.X1 = 0;
                       connection.SetBinding(Line.X2Property, new Binding("ActualWidth")
                       {
                           RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Grid), 1),
                           UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                           Mode = BindingMode.OneWay
                       });

                       // init connection line
                       if (_MasterClientConnectionLines.Count == 0)
                       {
                           connection.Y1 = 0;
                       }

                       // add
                       int idx = MasterClientConnectionCanvas.Children.Add(connection);
                       // Add returns the new child's index; the dictionaries are filled only once
                       // the line is in the canvas.
                       if (idx >= 0)
                       {
                           _MasterClientConnectionLines.Add(connectionName, connection);
                           _MasterClientConnectionLinesTypes.Add(connectionName, typeOfConnection);
                       }
                   }), DispatcherPriority.Render);

                // update topology
                UpdateTopology();
            }
        }

        /// <returns>true if the connection line was found and disconnected, otherwise fals</returns>
        public bool DisconnectClientFromMaster(int masterId, string clientId)
        {
            // The method returns right after requesting the removal, so the canvas collection it
            // is looping over is not read again after it changes.
            var masterName = MasterElementNameFromId(masterId);
            var connectionName = masterName + _Delimiter.ToString() + clientId;
            foreach (var conn in MasterClientConnectionCanvas.Children)
            {
                if (typeof(Line).Equals(conn.GetType()))
                {
                    if (((Line)conn).Name == connectionName)
                    {
                        // request connection line remove
                        _ReferenceLineRemoveEvent((Line)conn);
                        UpdateTopology();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The prefix "Master&lt;id&gt;_" includes the delimiter, so master 3 does not collect the
        /// lines of master 31. Returns the client part of each matching name, or an empty list if
        /// none match.
        /// </summary>
        public List<string> GetConnectedClients(int masterId)
        {
            var masterName = MasterElementNameFromId(masterId);
            List<string> ret = new List<string>();
            foreach (var conn in _MasterClientConnectionLines.Keys.ToList())
            {
                if (conn.StartsWith(masterName + _Delimiter.ToString()))
                {
                    string[] cn = conn.Split(_Delimiter);
                    string clntName = cn[1];
                    ret.Add(clntName);
                }
            }
            return ret;
        }

        /// <summary>
        /// True only when the line exists and its Tag is "Active".
        /// </summary>
        public bool IsMasterClientConnectionActivated(int masterId, string clientId)
        {
            bool ret = false;
            string name = MasterElementNameFromId(masterId);
            string connectionName = name + _Delimiter.ToString() + clientId;
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                Line connection = null;
                if (_MasterClientConnectionLines.TryGetValue(connectionName, out connection))
                {
                    if (connection.Tag.ToString().Equals("Active"))
                    {
                        ret = true;
                    }
                }
            }));
            return ret;
        }

        /// <param name="isBadConnection">true for bad connection (red lines)</param>
        public void ActivateMasterClientConnection(int masterId, string clientId, bool isBadConnection = false)
        {
            // Marks the line active and styles it by type. Wireless lines dash {1, 1} in
            // ActiveConnectionColor, or sparser {1, 3} in BadConnectionColor when isBadConnection
            // is set. Other types draw solid in ActiveConnectionColor and ignore isBadConnection.
            // Nothing happens unless both the line and its type are recorded.
            string name = MasterElementNameFromId(masterId);
            var connectionName = name + _Delimiter.ToString() + clientId;
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
           {
               Line connection = null;
               TypeOfConnection typedOfConnection = TypeOfConnection.Wireless;
               if (_MasterClientConnectionLines.TryGetValue(connectionName, out connection) && _MasterClientConnectionLinesTypes.TryGetValue(connectionName, out typedOfConnection))
               {
                   if (typedOfConnection == TypeOfConnection.Wireless)
                   {
                       // activate
                       if (!isBadConnection) // normal connection light color
                       {
                           connection.Stroke = new SolidColorBrush(ActiveConnectionColor);
                           connection.StrokeDashArray = new DoubleCollection(new double[] { 1, 1 }); // dashed line
                       }
                       else // bad connection, light red color
                       {
                           connection.Stroke = new SolidColorBrush(BadConnectionColor);
                           connection.StrokeDashArray = new DoubleCollection(new double[] { 1, 3 }); // sparse dashed line
                       }
                   }
                   else
                   {
                       // activate
                       connection.Stroke = new SolidColorBrush(ActiveConnectionColor);
                       connection.StrokeDashArray = null; // solid line
                   }
                   connection.Tag = "Active";
                   connection.UpdateLayout();
               }
           }));
        }

        /// <summary>
        /// Only recolours and retags the line; the dash pattern set on activation is kept.
        /// </summary>
        public void DeactivateMasterClientConnection(int masterId, string clientId)
        {
            string name = MasterElementNameFromId(masterId);
            var connectionName = name + _Delimiter.ToString() + clientId;
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
           {
               Line connection = null;
               if (_MasterClientConnectionLines.TryGetValue(connectionName, out connection))
               {
                   // deactivate
                   connection.Stroke = new SolidColorBrush(InactiveConnectionColor);
                   connection.Tag = "Inactive";
               }
           }));
        }

        /// <summary>
        /// Recolours every master–client line as inactive and retags it, leaving devices and dash
        /// patterns unchanged.
        /// </summary>
        public void DeactivateAllMasterClientConnections()
        {
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
           {
               foreach (var conn in _MasterClientConnectionLines)
               {
                   var connection = conn.Value;
                   // deactivate
                   connection.Stroke = new SolidColorBrush(InactiveConnectionColor);
                   connection.Tag = "Inactive";
               }
           }));
        }
        #endregion connection methods



        #region // client <--> sensor connection methods /////////////////////////////////////////////////////////////
        /// <summary>
        /// Stroke thickness of client–sensor lines, default 3, bound by every line on that canvas.
        /// </summary>
        public static readonly DependencyProperty ClientSensorConnectionThicknessProperty =
                    DependencyProperty.Register("ClientSensorConnectionThickness", typeof(double), typeof(ConnectionScreenCtrl), new PropertyMetadata(3.0));

        public double ClientSensorConnectionThickness
        {
            get { return (double)GetValue(ClientSensorConnectionThicknessProperty); }
            set
            {
                SetValue(ClientSensorConnectionThicknessProperty, value);
                NotifyPropertyChanged("ClientSensorConnectionThickness");
            }
        }

        // class attributes
        private Dictionary<string, Line> _ClientSensorConnectionLines = new Dictionary<string, Line>();
        /// <summary>
        /// Connection type for each client–sensor line, read on activation to choose its stroke
        /// pattern.
        /// </summary>
        private Dictionary<string, TypeOfConnection> _ClientSensorConnectionLinesTypes = new Dictionary<string, TypeOfConnection>();

        /// <summary>
        /// Names of all client–sensor lines in the form "client_sensor", returned as a new list.
        /// </summary>
        public List<string> GetClientSensorConnectionElementNames()
        {
            return _ClientSensorConnectionLines.Keys.ToList();
        }

        /// <summary>
        /// Creates a line named "client_sensor" on the client–sensor canvas, built and bound the
        /// same way as master–client lines. Duplicate names and null or empty ids are ignored.
        /// UpdateTopology then places its ends on the two image centres.
        /// </summary>
        public void ConnectClientWithSensor(string clientId, string sensorId, TypeOfConnection typeOfConnection)
        {
            if (clientId != null && clientId != "" && sensorId != null && sensorId != "")
            {
                string connectionName = clientId + _Delimiter.ToString() + sensorId;
                // not already added
                if (_ClientSensorConnectionLines.ContainsKey(connectionName)) return;
                if (_ClientSensorConnectionLinesTypes.ContainsKey(connectionName)) return;
                foreach (Line connection in ClientSensorConnectionCanvas.Children)
                {
                    if (connection.Name == connectionName) return;
                }
                this.Dispatcher?.Invoke(new Action(() =>
                   {
                       Line connection = new Line
                       {
                           Name = connectionName,
                           Tag = "Inactive",
                           Stroke = new SolidColorBrush(InactiveConnectionColor),
                           DataContext = this
                       };

                       if (typeOfConnection == TypeOfConnection.Wireless)
                       {
                           connection.StrokeDashArray = new DoubleCollection(new double[] { 1, 1 }); // dashed line
                       }

                       connection.Stroke = new SolidColorBrush(Colors.Red);
                       Panel.SetZIndex(connection, ClientSensorConnectionCanvas.Children.Count + 1);

                       connection.SetBinding(Line.StrokeThicknessProperty, new Binding("ClientSensorConnectionThickness")
                       {
                           Source = this,
                           UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                           Mode = BindingMode.OneWay
                       });

                       // line positions bindings
                       connection.X1 = 0;
                       connection.SetBinding(Line.X2Property, new Binding("ActualWidth")
                       {
                           RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Grid), 1),
                           UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                           Mode = BindingMode.OneWay
                       });

                       // add
                       int idx = ClientSensorConnectionCanvas.Children.Add(connection);
                       if (idx >= 0)
                       {
                           _ClientSensorConnectionLines.Add(connectionName, connection);
                           _ClientSensorConnectionLinesTypes.Add(connectionName, typeOfConnection);
                       }
                   }), DispatcherPriority.Render);

                // update topology
                UpdateTopology();
            }
        }

        /// <summary>
        /// Returns right after requesting the removal, so the canvas collection being looped over
        /// is not read again after it changes; false when no line has that name.
        /// </summary>
        public bool DisconnectSensorFromClient(string clienId, string sensorId)
        {
            string connectionName = clienId + _Delimiter.ToString() + sensorId;
            foreach (var conn in ClientSensorConnectionCanvas.Children)
            {
                if (typeof(Line).Equals(conn.GetType()))
                {
                    if (((Line)conn).Name == connectionName)
                    {
                        // request connection line remove
                        _ReferenceLineRemoveEvent((Line)conn);
                        UpdateTopology();
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// The prefix "client_" includes the delimiter, so client "C1" does not match lines of
        /// "C10".
        /// </summary>
        public List<string> GetConnectedSensors(string clientId)
        {
            List<string> ret = new List<string>();
            foreach (var conn in _ClientSensorConnectionLines.Keys.ToList())
            {
                if (conn.StartsWith(clientId + _Delimiter.ToString()))
                {
                    string[] cn = conn.Split(_Delimiter);
                    string sensorName = cn[1];
                    ret.Add(sensorName);
                }
            }
            return ret;
        }

        /// <summary>
        /// True only when the client–sensor line exists and its Tag is "Active".
        /// </summary>
        public bool IsClientSensorConnectionActivated(string clientId, string sensorId)
        {
            bool ret = false;
            string connectionName = clientId + _Delimiter.ToString() + sensorId;
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                Line connection = null;
                if (_ClientSensorConnectionLines.TryGetValue(connectionName, out connection))
                {
                    if (connection.Tag.ToString().Equals("Active"))
                    {
                        ret = true;
                    }
                }
            }));
            return ret;
        }

        /// <param name="isBadConnection">true for bad connection (red lines)</param>
        public void ActivateClientSensorConnection(string clientId, string sensorId, bool isBadConnection = false)
        {
            // Wireless client–sensor lines use different patterns from master–client lines: {1, 0}
            // has zero-length gaps and so draws solid, and a bad connection uses long dashes {3,
            // 1} in BadConnectionColor. Other types draw solid in ActiveConnectionColor.
            var connectionName = clientId + _Delimiter.ToString() + sensorId;
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
           {
               Line connection = null;
               TypeOfConnection typedOfConnection = TypeOfConnection.Wireless;
               if (_ClientSensorConnectionLines.TryGetValue(connectionName, out connection) && _ClientSensorConnectionLinesTypes.TryGetValue(connectionName, out typedOfConnection))
               {
                   if (typedOfConnection == TypeOfConnection.Wireless)
                   {
                       // activate
                       if (!isBadConnection) // normal connection light color
                       {
                           connection.Stroke = new SolidColorBrush(ActiveConnectionColor);
                           connection.StrokeDashArray = new DoubleCollection(new double[] { 1, 0 }); // solid line 
                       }
                       else // bad connection, light red color
                       {
                           connection.Stroke = new SolidColorBrush(BadConnectionColor);
                           connection.StrokeDashArray = new DoubleCollection(new double[] { 3, 1 }); // long dashed line
                       }
                   }
                   else
                   {
                       // activate
                       connection.Stroke = new SolidColorBrush(ActiveConnectionColor);
                       connection.StrokeDashArray = null; // solid line
                   }
                   connection.Tag = "Active";
                   connection.UpdateLayout();
               }
           }));
        }

        /// <summary>
        /// Only recolours and retags the line; the dash pattern is kept.
        /// </summary>
        public void DeactivateClientSensorConnection(string clientId, string sensorId)
        {
            var connectionName = clientId + _Delimiter.ToString() + sensorId;
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
           {
               Line connection = null;
               if (_ClientSensorConnectionLines.TryGetValue(connectionName, out connection))
               {
                   // deactivate
                   connection.Stroke = new SolidColorBrush(InactiveConnectionColor);
                   connection.Tag = "Inactive";
               }
           }));
        }

        /// <summary>
        /// Recolours every client–sensor line as inactive and retags it.
        /// </summary>
        public void DeactivateAllClientSensorConnections()
        {
            Application.Current?.Dispatcher?.Invoke(new Action(() =>
           {
               foreach (var conn in _ClientSensorConnectionLines)
               {
                   var connection = conn.Value;
                   // deactivate
                   connection.Stroke = new SolidColorBrush(InactiveConnectionColor);
                   connection.Tag = "Inactive";
               }
           }));
        }
        #endregion client <--> sensor connection methods



        #region // grid size change events ////////////////////////////////////////////////////////

        /// <summary>
        /// Any size change of a column grid re-centres all images from the new ActualHeight values
        /// and moves every line end to match.
        /// </summary>
        private void Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _UpdateTopology();
            _UpdateGridLineSpacing();
        }
        #endregion grid size change events



        #region // helper class attributes ////////////////////////////////////////////////////////
        // [clientName, yPos]
        private Dictionary<string, double> _ClientImageYCenters = new Dictionary<string, double>();
        // [sensorName, ypos]
        private Dictionary<string, double> _SensorImageYCenters = new Dictionary<string, double>();
        // [masterName, ypos]
        private Dictionary<string, double> _MasterImageYCenters = new Dictionary<string, double>();
        #endregion helper class attributes



        #region // blinker methods /////////////////////////////////////////////////////////////
        /// <summary>
        /// Starts a blink on the device's rectangle, replacing any master or client blinker already
        /// registered under the same name. It runs on Application.Current's dispatcher, needs the
        /// device to have a blink rectangle and a Tag of "Active", and swallows any exception, so a
        /// failed start leaves no trace.
        /// </summary>
        private void _Blink(FrameworkElement elem, Color colOn, Color colOff, double periodInMs = 1000, double fadePauseInMs = 500)
        {
            if (elem == null) return;
            // Checked before and again inside the dispatched action, since work queued earlier on
            // the dispatcher may detach the element before the action runs.
            if (elem.Parent == null) return;

            Application.Current?.Dispatcher?.Invoke(new Action(() =>
           {
               if (elem == null) return;
               if (elem.Parent == null) return;
               try
               {
                   string name = elem.Name;
                   if (((Grid)elem.Parent).Equals(MasterGrid))
                   {
                       if (_MasterClientConnectionBlinkBoxes.ContainsKey(name))
                       {
                           if (elem.Tag.ToString().Equals("Active"))
                           {
                               var blinkBox = _MasterClientConnectionBlinkBoxes[name];
                               // The same string as the rectangle's Name set in AddMaster, so
                               // _StopBlink and IsMasterBlinking, which use blinkBox.Name, find
                               // this entry.
                               string blinkerName = name + _BlinkerName;
                               if (_MasterClientConnectionBlinkers.ContainsKey(blinkerName))
                               {
                                   _MasterClientConnectionBlinkers[blinkerName].StopBlink();
                                   _MasterClientConnectionBlinkers[blinkerName] = null;
                                   _MasterClientConnectionBlinkers.Remove(blinkerName);
                               }
                               // The new blinker's mode, toggle or fade, is fixed here by whether
                               // colOn equals colOff.
                               _MasterClientConnectionBlinkers[blinkerName] = new _BlinkingRectangle(blinkBox, colOn, colOff, periodInMs, fadePauseInMs);
                               _MasterClientConnectionBlinkers[blinkerName].StartBlink();
                           }
                       }
                   }
                   else if (((Grid)elem.Parent).Equals(ClientGrid))
                   {
                       if (_ClientBlinkBoxes.ContainsKey(name))
                       {
                           // For clients the Tag is read from the image stored in the dictionary
                           // rather than from elem; both refer to the element registered under
                           // this name.
                           if (_ClientImages[name].Tag.ToString().Equals("Active"))
                           {
                               var blinkBox = _ClientBlinkBoxes[name];
                               string blinkerName = name + _BlinkerName;
                               if (_MasterClientBlinkers.ContainsKey(blinkerName))
                               {
                                   _MasterClientBlinkers[blinkerName].StopBlink();
                                   _MasterClientBlinkers[blinkerName] = null;
                                   _MasterClientBlinkers.Remove(blinkerName);
                               }
                               _MasterClientBlinkers[blinkerName] = new _BlinkingRectangle(blinkBox, colOn, colOff, periodInMs, fadePauseInMs);
                               _MasterClientBlinkers[blinkerName].StartBlink();
                           }
                       }
                   }
                   else if (((Grid)elem.Parent).Equals(SensorGrid))
                   {
                       if (_SensorBlinkBoxes.ContainsKey(name))
                       {
                           if (_SensorImages[name].Tag.ToString().Equals("Active"))
                           {
                               var blinkBox = _SensorBlinkBoxes[name];
                               string blinkerName = name + _BlinkerName;
                               _ClientSensorBlinkers[blinkerName] = new _BlinkingRectangle(blinkBox, colOn, colOff, periodInMs, fadePauseInMs);
                               _ClientSensorBlinkers[blinkerName].StartBlink();
                           }
                       }
                   }
               }
               catch (Exception)
               {
               }
           }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Stops the device's blinker, optionally hides its rectangle, and removes the entry so the
        /// blink queries return false and a new blink can start. Devices without a blinker are left
        /// alone, and exceptions are swallowed.
        /// </summary>
        private void _StopBlink(FrameworkElement elem, bool hideBlinker = false)
        {
            if (elem == null) return;
            if (elem.Parent == null) return;

            Application.Current?.Dispatcher?.Invoke(new Action(() =>
           {
               if (elem == null) return;
               if (elem.Parent == null) return;
               try
               {
                   string name = elem.Name;
                   if (((Grid)elem.Parent).Equals(MasterGrid)) // as defined for master
                   {
                       if (_MasterClientConnectionBlinkBoxes.ContainsKey(name))
                       {
                           var blinkBox = _MasterClientConnectionBlinkBoxes[name];
                           string blinkerName = blinkBox.Name;
                           if (_MasterClientConnectionBlinkers.ContainsKey(blinkerName))
                           {
                               _MasterClientConnectionBlinkers[blinkerName].StopBlink();
                               if (hideBlinker)
                               {
                                   _MasterClientConnectionBlinkers[blinkerName].Hide();
                               }
                               _MasterClientConnectionBlinkers.Remove(blinkerName);
                           }
                       }
                   }
                   else if (((Grid)elem.Parent).Equals(ClientGrid)) // as defined for client
                   {
                       if (_ClientBlinkBoxes.ContainsKey(name))
                       {
                           var blinkBox = _ClientBlinkBoxes[name];
                           string blinkerName = blinkBox.Name;
                           if (_MasterClientBlinkers.ContainsKey(blinkerName))
                           {
                               _MasterClientBlinkers[blinkerName].StopBlink();
                               if (hideBlinker)
                               {
                                   _MasterClientBlinkers[blinkerName].Hide();
                               }
                               _MasterClientBlinkers.Remove(blinkerName);
                           }
                       }
                   }
                   else if (((Grid)elem.Parent).Equals(SensorGrid)) // as defined for sensor
                   {
                       if (_SensorBlinkBoxes.ContainsKey(name))
                       {
                           var blinkBox = _SensorBlinkBoxes[name];
                           string blinkerName = blinkBox.Name;
                           if (_ClientSensorBlinkers.ContainsKey(blinkerName))
                           {
                               _ClientSensorBlinkers[blinkerName].StopBlink();
                               if (hideBlinker)
                               {
                                   _ClientSensorBlinkers[blinkerName].Hide();
                               }
                               _ClientSensorBlinkers.Remove(blinkerName);
                           }
                       }
                   }
               }
               catch (Exception)
               {
               }
           }), DispatcherPriority.Render);
        }

        /// <summary>
        /// Recolours a running blinker in place. _CurCol takes colOn's RGB but keeps its current
        /// alpha, so a fade continues from the same brightness, and ColorOn and ColorOff are
        /// replaced for toggling. The tick handler chosen at construction is kept, so the mode does
        /// not change.
        /// </summary>
        private void _ChangeBlinkColor(FrameworkElement elem, Color colOn, Color colOff)
        {
            if (elem == null) return;
            if (elem.Parent == null) return;

            Application.Current?.Dispatcher?.Invoke(new Action(() =>
            {
                if (elem == null) return;
                if (elem.Parent == null) return;
                try
                {
                    string name = elem.Name;
                    if (((Grid)elem.Parent).Equals(MasterGrid))
                    {
                        if (_MasterClientConnectionBlinkBoxes.ContainsKey(name))
                        {
                            var blinkBox = _MasterClientConnectionBlinkBoxes[name];
                            string blinkerName = blinkBox.Name;
                            if (_MasterClientConnectionBlinkers.ContainsKey(blinkerName))
                            {
                                _MasterClientConnectionBlinkers[blinkerName]._CurCol = Color.FromArgb(_MasterClientConnectionBlinkers[blinkerName]._CurCol.A, colOn.R, colOn.G, colOn.B);
                                _MasterClientConnectionBlinkers[blinkerName].ColorOn = colOn;
                                _MasterClientConnectionBlinkers[blinkerName].ColorOff = colOff;
                            }
                        }
                    }
                    else if (((Grid)elem.Parent).Equals(ClientGrid))
                    {
                        if (_ClientBlinkBoxes.ContainsKey(name))
                        {
                            var blinkBox = _ClientBlinkBoxes[name];
                            string blinkerName = blinkBox.Name;
                            if (_MasterClientBlinkers.ContainsKey(blinkerName))
                            {
                                _MasterClientBlinkers[blinkerName]._CurCol = Color.FromArgb(_MasterClientBlinkers[blinkerName]._CurCol.A, colOn.R, colOn.G, colOn.B);
                                _MasterClientBlinkers[blinkerName].ColorOn = colOn;
                                _MasterClientBlinkers[blinkerName].ColorOff = colOff;
                            }
                        }
                    }
                    else if (((Grid)elem.Parent).Equals(SensorGrid))
                    {
                        if (_SensorBlinkBoxes.ContainsKey(name))
                        {
                            var blinkBox = _SensorBlinkBoxes[name];
                            string blinkerName = blinkBox.Name;
                            if (_ClientSensorBlinkers.ContainsKey(blinkerName))
                            {
                                _ClientSensorBlinkers[blinkerName]._CurCol = Color.FromArgb(_ClientSensorBlinkers[blinkerName]._CurCol.A, colOn.R, colOn.G, colOn.B);
                                _ClientSensorBlinkers[blinkerName].ColorOn = colOn;
                                _ClientSensorBlinkers[blinkerName].ColorOff = colOff;
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }), DispatcherPriority.Render);
        }
        #endregion blinker methods


        /// <summary>
        /// The finalizer clears all click subscribers; it runs on the finalizer thread at an
        /// unspecified time after the control becomes unreachable.
        /// </summary>
        ~ConnectionScreenCtrl()
        {
            RemoveEventHandler();
        }

        /// <summary>
        /// Drops every subscriber of the three click events. Removing a delegate's whole invocation
        /// list from itself with Delegate.RemoveAll yields null, which also makes the
        /// IsOnClicked…Subscribed properties false.
        /// </summary>
        public virtual void RemoveEventHandler()
        {
            // remove all delegates
            if (IsOnClickedMasterSubscribed)
            {
                _OnClickedMaster = (DeviceClickedEvent)Delegate.RemoveAll(_OnClickedMaster, _OnClickedMaster);
            }

            // remove all delegates
            if (IsOnClickedClientSubscribed)
            {
                _OnClickedClient = (DeviceClickedEvent)Delegate.RemoveAll(_OnClickedClient, _OnClickedClient);
            }

            // remove all delegates
            if (IsOnClickedSensorSubscribed)
            {
                _OnClickedSensor = (DeviceClickedEvent)Delegate.RemoveAll(_OnClickedSensor, _OnClickedSensor);
            }
        }


        /// <summary>
        /// Example: 7 gives "Client7". The client methods take the id string itself, not a number.
        /// </summary>
        public static string ClientElementNameFromId(int devIdx)
        {
            return CLIENT_KEY_PREFIX + devIdx.ToString();
        }


        /// <summary>
        /// Example: 4 gives "Sensor4". The sensor methods take the id string itself.
        /// </summary>
        public static string SensorElementNameFromId(int devIdx)
        {
            return SENSOR_KEY_PREFIX + devIdx.ToString();
        }


        /// <summary>
        /// Name prefixes; IdFromElementName reads back the number that follows them.
        /// </summary>
        public static readonly string MASTER_KEY_PREFIX = "Master";
        public static readonly string CLIENT_KEY_PREFIX = "Client";
        public static readonly string SENSOR_KEY_PREFIX = "Sensor";
    }
}
