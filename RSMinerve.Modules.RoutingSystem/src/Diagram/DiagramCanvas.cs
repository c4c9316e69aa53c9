/*
 * Draws a model diagram on a WPF canvas and turns mouse gestures into selections, moves, new links
 * and command calls, reporting the results through two-way dependency properties. Replacing the
 * bound collections or the template selector, or changing a collection's contents, rebuilds every
 * child from scratch. The rebuild also refills the dictionary and list that selection highlighting
 * walks. A press starts at most one gesture: an object drag, a rubber line from an object, or a
 * selection band. Each gesture is kept in private fields that mouse move updates and mouse release
 * ends, with the mouse captured in between. Changes that alter the picture queue one idle-priority
 * render of the canvas into DiagramPrintScreen.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using RSMinerve.Infrastructure;
using RSMinerve.RS.HydroObjects.Base;
using Point = System.Windows.Point;

namespace RSMinerve.Diagram
{
    /// <summary>
    /// The diagram of a model: its objects drawn with their type's image at (X, Y), its connections drawn with
    /// ConnectionTemplateSelector. A click selects (Ctrl adds), a drag moves the selected objects, a drag on the
    /// empty diagram selects by rectangle; with the link or transition tool a drag from one object to another
    /// sets NewLinkUp then NewLinkDown; a double-click sets LoadedObject; with ToolOther a click runs
    /// DropCommand with the canvas. It keeps DiagramPrintScreen up to date with an image of itself.
    /// </summary>
    public class DiagramCanvas : Canvas
    {
        /// <summary>Half the size of an object image: connections join the objects' centres.</summary>
        private const double HalfImage = 20;

        /// <summary>
        /// One effect instance is shared by all highlighted visuals. A shadow depth of zero centres
        /// the blur, so it shows as a glow around the element rather than an offset shadow.
        /// </summary>
        private static readonly Effect Highlight = new DropShadowEffect { Color = Colors.OrangeRed, ShadowDepth = 0, BlurRadius = 14, Opacity = 1 };

        /// <summary>
        /// Only HydroObject items are drawn. Replacing the collection, or a change inside it when
        /// it implements INotifyCollectionChanged, rebuilds the whole canvas.
        /// </summary>
        public static readonly DependencyProperty MapObjectsProperty = DependencyProperty.Register(
            "MapObjects", typeof(IEnumerable), typeof(DiagramCanvas), new PropertyMetadata(null, OnItemsChanged));

        /// <summary>
        /// Only IConnection items are drawn, each through ConnectionTemplateSelector, so the chosen
        /// template alone decides where and how the connection appears.
        /// </summary>
        public static readonly DependencyProperty MapConnectionsProperty = DependencyProperty.Register(
            "MapConnections", typeof(IEnumerable), typeof(DiagramCanvas), new PropertyMetadata(null, OnItemsChanged));

        /// <summary>
        /// Presenters take the selector when they are created, so changing it also needs a full
        /// rebuild.
        /// </summary>
        public static readonly DependencyProperty ConnectionTemplateSelectorProperty = DependencyProperty.Register(
            "ConnectionTemplateSelector", typeof(DataTemplateSelector), typeof(DiagramCanvas), new PropertyMetadata(null, OnItemsChanged));

        /// <summary>
        /// Under ToolOther a left press runs DropCommand and nothing else, ahead of the
        /// IsEditBackground check.
        /// </summary>
        public static readonly DependencyProperty ToolProperty = DependencyProperty.Register(
            "Tool", typeof(MapToolEnum), typeof(DiagramCanvas), new PropertyMetadata(MapToolEnum.ToolSelect));

        /// <summary>
        /// While true, left presses do nothing unless Tool is ToolOther.
        /// </summary>
        public static readonly DependencyProperty IsEditBackgroundProperty = DependencyProperty.Register(
            "IsEditBackground", typeof(bool), typeof(DiagramCanvas), new PropertyMetadata(false));

        /// <summary>
        /// When set from outside to an object that is not yet selected, that object becomes the
        /// only selection and is scrolled into view.
        /// </summary>
        public static readonly DependencyProperty ActiveObjectProperty = DependencyProperty.Register(
            "ActiveObject", typeof(HydroObject), typeof(DiagramCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnActiveObjectChanged));

        public static readonly DependencyProperty ActiveConnectionProperty = DependencyProperty.Register(
            "ActiveConnection", typeof(IConnection), typeof(DiagramCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty NewLinkUpProperty = DependencyProperty.Register(
            "NewLinkUp", typeof(HydroObject), typeof(DiagramCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public static readonly DependencyProperty NewLinkDownProperty = DependencyProperty.Register(
            "NewLinkDown", typeof(HydroObject), typeof(DiagramCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Set by a double-click through Push, so double-clicking the same object twice is reported
        /// both times.
        /// </summary>
        public static readonly DependencyProperty LoadedObjectProperty = DependencyProperty.Register(
            "LoadedObject", typeof(HydroObject), typeof(DiagramCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Executed with the canvas itself as the parameter, so the handler can read its mouse
        /// position.
        /// </summary>
        public static readonly DependencyProperty DropCommandProperty = DependencyProperty.Register(
            "DropCommand", typeof(ICommand), typeof(DiagramCanvas), new PropertyMetadata(null));

        /// <summary>
        /// Applied as a LayoutTransform; zero or negative values are treated as 1.
        /// </summary>
        public static readonly DependencyProperty ScaleProperty = DependencyProperty.Register(
            "Scale", typeof(double), typeof(DiagramCanvas), new PropertyMetadata(1d, OnScaleChanged));

        public static readonly DependencyProperty BackgroundImageProperty = DependencyProperty.Register(
            "BackgroundImage", typeof(string), typeof(DiagramCanvas), new PropertyMetadata(null, OnBackgroundImageChanged));

        /// <summary>
        /// Written only by Capture, each time with a new bitmap.
        /// </summary>
        public static readonly DependencyProperty DiagramPrintScreenProperty = DependencyProperty.Register(
            "DiagramPrintScreen", typeof(RenderTargetBitmap), typeof(DiagramCanvas),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Maps each drawn object to its panel. Rebuild refills it, and RefreshSelection and the
        /// search path in OnActiveObjectChanged read it.
        /// </summary>
        private readonly Dictionary<HydroObject, FrameworkElement> objectVisuals = new Dictionary<HydroObject, FrameworkElement>();
        private readonly List<ContentPresenter> connectionVisuals = new List<ContentPresenter>();
        /// <summary>
        /// The collections currently subscribed to, kept so the handler can be detached when the
        /// property is given another collection.
        /// </summary>
        private INotifyCollectionChanged observedObjects;
        private INotifyCollectionChanged observedConnections;
        /// <summary>
        /// Reset to the pointer on every move, so each move applies only the distance since the
        /// previous one.
        /// </summary>
        private Point dragStart;
        private bool dragging;
        /// <summary>
        /// Non-null only between a press with the link or transition tool and the release.
        /// </summary>
        private HydroObject linkStart;
        private Line linkLine;
        private Point bandStart;
        private Rectangle band;
        /// <summary>
        /// Collapses many capture requests made before the idle pass into a single render.
        /// </summary>
        private bool capturePending;

        public DiagramCanvas()
        {
            // A non-null background makes empty areas hit-testable, so presses there reach this
            // control and can start a selection band.
            Background = Brushes.White;
            Focusable = true;
            // The first image is taken once the canvas has been laid out and has a size.
            Loaded += (s, e) => ScheduleCapture();
        }

        public IEnumerable MapObjects { get => (IEnumerable)GetValue(MapObjectsProperty); set => SetValue(MapObjectsProperty, value); }

        public IEnumerable MapConnections { get => (IEnumerable)GetValue(MapConnectionsProperty); set => SetValue(MapConnectionsProperty, value); }

        public DataTemplateSelector ConnectionTemplateSelector { get => (DataTemplateSelector)GetValue(ConnectionTemplateSelectorProperty); set => SetValue(ConnectionTemplateSelectorProperty, value); }

        public MapToolEnum Tool { get => (MapToolEnum)GetValue(ToolProperty); set => SetValue(ToolProperty, value); }

        public bool IsEditBackground { get => (bool)GetValue(IsEditBackgroundProperty); set => SetValue(IsEditBackgroundProperty, value); }

        public HydroObject ActiveObject { get => (HydroObject)GetValue(ActiveObjectProperty); set => SetValue(ActiveObjectProperty, value); }

        public IConnection ActiveConnection { get => (IConnection)GetValue(ActiveConnectionProperty); set => SetValue(ActiveConnectionProperty, value); }

        public HydroObject NewLinkUp { get => (HydroObject)GetValue(NewLinkUpProperty); set => SetValue(NewLinkUpProperty, value); }

        public HydroObject NewLinkDown { get => (HydroObject)GetValue(NewLinkDownProperty); set => SetValue(NewLinkDownProperty, value); }

        public HydroObject LoadedObject { get => (HydroObject)GetValue(LoadedObjectProperty); set => SetValue(LoadedObjectProperty, value); }

        public ICommand DropCommand { get => (ICommand)GetValue(DropCommandProperty); set => SetValue(DropCommandProperty, value); }

        public double Scale { get => (double)GetValue(ScaleProperty); set => SetValue(ScaleProperty, value); }

        public string BackgroundImage { get => (string)GetValue(BackgroundImageProperty); set => SetValue(BackgroundImageProperty, value); }

        public RenderTargetBitmap DiagramPrintScreen { get => (RenderTargetBitmap)GetValue(DiagramPrintScreenProperty); set => SetValue(DiagramPrintScreenProperty, value); }

        /// <summary>
        /// A null collection reads as empty, and items of other types are skipped.
        /// </summary>
        private IEnumerable<HydroObject> Objects => MapObjects?.OfType<HydroObject>() ?? Enumerable.Empty<HydroObject>();

        private IEnumerable<IConnection> Connections => MapConnections?.OfType<IConnection>() ?? Enumerable.Empty<IConnection>();

        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var canvas = (DiagramCanvas)d;
            // Both collections are re-observed because this callback serves all three properties
            // and cannot tell which one changed; Observe makes repeats harmless.
            Observe(ref canvas.observedObjects, canvas.MapObjects as INotifyCollectionChanged, canvas.OnCollectionChanged);
            Observe(ref canvas.observedConnections, canvas.MapConnections as INotifyCollectionChanged, canvas.OnCollectionChanged);
            canvas.Rebuild();
        }

        private static void Observe(ref INotifyCollectionChanged observed, INotifyCollectionChanged collection, NotifyCollectionChangedEventHandler handler)
        {
            // Passing the same collection again returns here, so the handler is never attached
            // twice.
            if (ReferenceEquals(observed, collection)) return;
            if (observed != null) observed.CollectionChanged -= handler;
            observed = collection;
            if (observed != null) observed.CollectionChanged += handler;
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Any add, remove or reset rebuilds everything. Changes raised off the UI thread are
            // marshalled to the dispatcher, because children can only be touched on its thread.
            if (Dispatcher.CheckAccess()) Rebuild();
            else Dispatcher.BeginInvoke(new Action(Rebuild));
        }

        private static void OnActiveObjectChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var canvas = (DiagramCanvas)d;
            var ho = e.NewValue as HydroObject;
            // Canvas clicks select the object before setting ActiveObject, so they return here and
            // keep a Ctrl multi-selection intact.
            if (ho == null || ho.Selected) return;
            // Chosen elsewhere (the search box): shown as the only selected object.
            canvas.ClearSelection();
            ho.Selected = true;
            // RefreshSelection is needed because ClearSelection and the Selected flag change only
            // the model, not the highlight effects.
            canvas.RefreshSelection();
            // After layout: the object may have been drawn just now (its sub-model opened by the search).
            if (canvas.objectVisuals.TryGetValue(ho, out FrameworkElement visual)) canvas.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(visual.BringIntoView));
        }

        private static void OnScaleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var canvas = (DiagramCanvas)d;
            // For example, a Scale of 0 or -2 gives 1, while 1.5 gives 150 %.
            double scale = (double)e.NewValue > 0 ? (double)e.NewValue : 1d;
            // LayoutTransform rather than RenderTransform, so the enclosing scroll viewer sees the
            // scaled size.
            canvas.LayoutTransform = new ScaleTransform(scale, scale);
            canvas.ScheduleCapture();
        }

        private static void OnBackgroundImageChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var canvas = (DiagramCanvas)d;
            var path = e.NewValue as string;
            // Resetting first means a cleared path, a missing file or a load failure removes any
            // previous image.
            canvas.Background = Brushes.White;
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
            {
                try
                {
                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the file is not held open
                    // afterwards.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    // Uri needs an absolute path; a relative path is resolved against the current
                    // directory.
                    image.UriSource = new Uri(System.IO.Path.GetFullPath(path));
                    image.EndInit();
                    // Drawn at its own size from the top-left corner, with no tiling or
                    // stretching. MeasureOverride grows the canvas to the image's size.
                    canvas.Background = new ImageBrush(image) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top };
                }
                catch (Exception)
                {
                    // An unreadable image leaves the plain background.
                }
            }
            // The canvas size depends on the image, so it must be measured again.
            canvas.InvalidateMeasure();
            canvas.ScheduleCapture();
        }

        /// <summary>
        /// Redraws connections first, so that objects lie above them.
        /// </summary>
        private void Rebuild()
        {
            Children.Clear();
            objectVisuals.Clear();
            connectionVisuals.Clear();
            foreach (IConnection connection in Connections)
            {
                // No Left or Top is set on the presenter, so its place comes from the connection
                // template alone.
                var presenter = new ContentPresenter { Content = connection, ContentTemplateSelector = ConnectionTemplateSelector };
                connectionVisuals.Add(presenter);
                Children.Add(presenter);
            }
            foreach (HydroObject ho in Objects)
            {
                // Find maps a hit back to its object through the Tag. The transparent background
                // makes the whole panel hit-testable, gaps included.
                var panel = new StackPanel { Tag = ho, Background = Brushes.Transparent };
                // The 40 × 40 image matches HalfImage, which the link line and the band test use
                // to find the object's centre.
                panel.Children.Add(new ContentPresenter
                    {
                        Content = ho.Type,
                        ContentTemplate = ObjectsTypeToImageConverter.GetImage(ho.Type),
                        Width = 2 * HalfImage,
                        Height = 2 * HalfImage,
                        HorizontalAlignment = HorizontalAlignment.Left
                    });
                var label = new TextBlock { FontSize = 10 };
                label.SetBinding(TextBlock.TextProperty, new Binding("Description") { Source = ho });
                panel.Children.Add(label);
                // The position is bound to the model, so a drag that writes X and Y moves the
                // panel without a rebuild.
                panel.SetBinding(LeftProperty, new Binding("X") { Source = ho });
                panel.SetBinding(TopProperty, new Binding("Y") { Source = ho });
                objectVisuals[ho] = panel;
                Children.Add(panel);
            }
            // The Selected flags live on the model objects, so highlights come back after a
            // rebuild.
            RefreshSelection();
            InvalidateMeasure();
            ScheduleCapture();
        }

        private void RefreshSelection()
        {
            foreach (KeyValuePair<HydroObject, FrameworkElement> pair in objectVisuals)
            {
                pair.Value.Effect = pair.Key.Selected ? Highlight : null;
            }
            foreach (ContentPresenter presenter in connectionVisuals)
            {
                // The cast holds because Rebuild fills connectionVisuals only with presenters
                // whose Content is an IConnection.
                presenter.Effect = ((IConnection)presenter.Content).IsSelected ? Highlight : null;
            }
        }

        private void ClearSelection()
        {
            // Only the model flags change here; callers must run RefreshSelection to update the
            // visuals.
            foreach (HydroObject ho in Objects) ho.Selected = false;
            foreach (IConnection connection in Connections) connection.IsSelected = false;
        }

        private static T Find<T>(object source) where T : class
        {
            // Walks up from the hit element and returns the first Tag, or ContentPresenter
            // Content, of type T. A click on an object's label reaches the StackPanel and returns
            // its HydroObject. A click on the image reaches the image presenter, whose Content is
            // the type and not a HydroObject, so the walk goes on to the panel.
            for (var element = source as DependencyObject; element != null; element = VisualTreeHelper.GetParent(element))
            {
                var fe = element as FrameworkElement;
                if (fe?.Tag is T tagged) return tagged;
                if ((element as ContentPresenter)?.Content is T content) return content;
                // The walk stops at the canvas, so nothing above it in the window is matched.
                if (element is DiagramCanvas) return null;
                // VisualTreeHelper.GetParent only accepts visual elements, so the walk ends at
                // anything else, such as text content.
                if (!(element is Visual)) return null;
            }
            return null;
        }

        /// <summary>
        /// Pushes a value to a two-way bound property even when it holds that value already (the view model
        /// clears its own side without telling).
        /// </summary>
        private void Push(DependencyProperty property, object value)
        {
            // For example, if NewLinkUp already holds A and A is set again, no change is raised.
            // Setting null first forces A to be sent anew.
            if (Equals(GetValue(property), value)) SetCurrentValue(property, null);
            SetCurrentValue(property, value);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Point p = e.GetPosition(this);
            if (Tool == MapToolEnum.ToolOther)
            {
                if (DropCommand != null && DropCommand.CanExecute(this)) DropCommand.Execute(this);
                return;
            }
            if (IsEditBackground) return;
            var ho = Find<HydroObject>(e.OriginalSource);
            // The first press of a double-click has already gone through the single-click path and
            // selected the object.
            if (e.ClickCount == 2)
            {
                if (ho != null) Push(LoadedObjectProperty, ho);
                return;
            }
            // An object under the cursor takes precedence over a connection under it.
            IConnection connection = ho == null ? Find<IConnection>(e.OriginalSource) : null;
            // A connection clicked with the link or transition tool is selected below: in regulation mode the tool
            // stays on transitions, and a selected transition is edited in the side panel.
            if ((Tool == MapToolEnum.ToolLink || Tool == MapToolEnum.ToolTransition) && connection == null)
            {
                // With the link tools, a press on empty space starts nothing, not even a selection
                // band.
                if (ho == null) return;
                linkStart = ho;
                // The line starts at the object's centre. It is not hit-testable, so the hit test
                // on release finds the object under it rather than the line.
                linkLine = new Line { X1 = ho.X + HalfImage, Y1 = ho.Y + HalfImage, X2 = p.X, Y2 = p.Y, Stroke = Brushes.Gray, StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 2, 2 }, IsHitTestVisible = false };
                Children.Add(linkLine);
                CaptureMouse();
                return;
            }
            bool add = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (ho != null)
            {
                // Without Ctrl, a press on an already selected object keeps the rest of the
                // selection so the group can be dragged together.
                if (!add && !ho.Selected) ClearSelection();
                // Without Ctrl the object ends up selected; with Ctrl its selection is toggled.
                ho.Selected = !add || !ho.Selected;
                SetCurrentValue(ActiveConnectionProperty, null);
                // A Ctrl+click that unselects the object leaves no active object (else OnActiveObjectChanged selects it again, alone).
                SetCurrentValue(ActiveObjectProperty, ho.Selected ? ho : null);
                dragStart = p;
                dragging = true;
                CaptureMouse();
            }
            else if (connection != null)
            {
                ClearSelection();
                connection.IsSelected = true;
                SetCurrentValue(ActiveObjectProperty, null);
                SetCurrentValue(ActiveConnectionProperty, connection);
            }
            else
            {
                // With Ctrl held, the band adds to the existing selection instead of replacing it.
                if (!add) ClearSelection();
                SetCurrentValue(ActiveObjectProperty, null);
                SetCurrentValue(ActiveConnectionProperty, null);
                bandStart = p;
                band = new Rectangle { Stroke = Brushes.Gray, StrokeDashArray = new DoubleCollection { 3, 3 }, IsHitTestVisible = false };
                SetLeft(band, p.X);
                SetTop(band, p.Y);
                Children.Add(band);
                CaptureMouse();
            }
            RefreshSelection();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Point p = e.GetPosition(this);
            // The drag stops moving objects if the button was released outside the window without
            // a button-up event reaching the canvas.
            if (dragging && e.LeftButton == MouseButtonState.Pressed)
            {
                // For example, with dragStart at (100, 100) and the pointer at (105, 98), every
                // selected object moves by (+5, −2).
                Vector delta = p - dragStart;
                foreach (HydroObject ho in Objects.Where(o => o.Selected))
                {
                    // Positions are clamped at zero, which keeps objects inside the area that
                    // MeasureOverride and Capture cover, both of which start at the origin.
                    ho.X = (float)Math.Max(0, ho.X + delta.X);
                    ho.Y = (float)Math.Max(0, ho.Y + delta.Y);
                }
                dragStart = p;
            }
            else if (linkLine != null)
            {
                linkLine.X2 = p.X;
                linkLine.Y2 = p.Y;
            }
            else if (band != null)
            {
                // Taking the minimum and the absolute distance lets the band be drawn up or to the
                // left of where it started.
                SetLeft(band, Math.Min(p.X, bandStart.X));
                SetTop(band, Math.Min(p.Y, bandStart.Y));
                band.Width = Math.Abs(p.X - bandStart.X);
                band.Height = Math.Abs(p.Y - bandStart.Y);
            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            Point p = e.GetPosition(this);
            // Released first: making a link may open a modal dialog.
            dragging = false;
            if (IsMouseCaptured) ReleaseMouseCapture();
            if (linkLine != null)
            {
                Children.Remove(linkLine);
                linkLine = null;
                var target = Find<HydroObject>(InputHitTest(p));
                // Dropping on empty space, or on the starting object, makes no link.
                if (target != null && target != linkStart)
                {
                    // The view model makes the link when NewLinkDown is set, so NewLinkUp goes first.
                    Push(NewLinkUpProperty, linkStart);
                    Push(NewLinkDownProperty, target);
                }
                linkStart = null;
            }
            if (band != null)
            {
                // Rect orders the two corners itself. An object is taken only if its image centre
                // lies inside the band. For example, a band from (0, 0) to (100, 100) takes an
                // object at (70, 70), whose centre is (90, 90), but not one at (90, 90), whose
                // centre is (110, 110).
                var area = new Rect(bandStart, p);
                foreach (HydroObject ho in Objects.Where(o => area.Contains(new Point(o.X + HalfImage, o.Y + HalfImage))))
                {
                    // Band selection only adds to the selection and leaves ActiveObject unset.
                    ho.Selected = true;
                }
                Children.Remove(band);
                band = null;
                RefreshSelection();
            }
            // A drag may have moved objects, so the extent and the image are refreshed.
            InvalidateMeasure();
            ScheduleCapture();
        }

        /// <summary>
        /// Large enough for every object and connection and the background image, so that the scroll viewer
        /// around it can reach them.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            // The base measure sets every child's DesiredSize, which the loop below reads.
            base.MeasureOverride(constraint);
            double width = 0, height = 0;
            foreach (UIElement child in InternalChildren)
            {
                // Connection presenters have no Left or Top (NaN), so they count from the origin.
                double left = GetLeft(child), top = GetTop(child);
                width = Math.Max(width, (double.IsNaN(left) ? 0 : left) + child.DesiredSize.Width);
                height = Math.Max(height, (double.IsNaN(top) ? 0 : top) + child.DesiredSize.Height);
            }
            if (Background is ImageBrush brush && brush.ImageSource != null)
            {
                width = Math.Max(width, brush.ImageSource.Width);
                height = Math.Max(height, brush.ImageSource.Height);
            }
            // The 100-unit margin leaves room beyond the furthest item. For example, an object at
            // X = 500 with a width of 60 gives a width of 660.
            return new Size(width + 100, height + 100);
        }

        private void ScheduleCapture()
        {
            if (capturePending) return;
            capturePending = true;
            // ApplicationIdle runs after layout and rendering, so ActualWidth already reflects the
            // latest measure.
            Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(Capture));
        }

        /// <summary>
        /// Draws the canvas through a brush, so that its place in the window and its zoom do not shift the image.
        /// </summary>
        private void Capture()
        {
            capturePending = false;
            // The flag is cleared before this check, so a canvas that has no size yet can still be
            // captured on a later request.
            if (ActualWidth < 1 || ActualHeight < 1) return;
            var visual = new DrawingVisual();
            using (DrawingContext dc = visual.RenderOpen())
            {
                // The canvas's own area, not its content bounds (which grow with the selection glow or objects at negative X/Y).
                var area = new Rect(0, 0, ActualWidth, ActualHeight);
                // An absolute Viewbox maps exactly the canvas rectangle onto the drawing, whatever
                // overflows it.
                dc.DrawRectangle(new VisualBrush(this) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = area }, null, area);
            }
            // ActualWidth ignores the LayoutTransform, so the bitmap size does not follow Scale.
            // At 96 dpi, one pixel equals one layout unit.
            var bitmap = new RenderTargetBitmap((int)Math.Ceiling(ActualWidth), (int)Math.Ceiling(ActualHeight), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            // SetCurrentValue keeps any binding on the property in place.
            SetCurrentValue(DiagramPrintScreenProperty, bitmap);
        }
    }
}
