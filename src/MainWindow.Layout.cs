/*
 * Builds the whole operator window in code: InitializeComponent gives the window a name scope,
 * attaches its window-level events, lays out a main grid of three rows and five columns, then
 * calls the builders for the top, center, left, right and bottom areas in that order. Every
 * element goes through Named, which registers it by name in the window's scope and returns it so
 * it can be stored in an internal field. Place then sets its grid cell and span and adds it to a
 * parent panel. WireValueBox and WireOverrideBox give the editable boxes a shared set of focus,
 * key and mouse handlers. The fields stay null until InitializeComponent has run, so nothing may
 * read them before construction finishes.
 */
using OpenTK.Wpf;
using System.CodeDom.Compiler;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace PathMaster
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Refers to the window itself; Named registers this under "MainWindow1" in
        /// InitializeComponent, so it is the same object as this.
        /// </summary>
        internal MainWindow MainWindow1;
        internal Grid MainGrid;
        internal Grid TopGrid;
        internal MenuItem MI_Open;
        internal MenuItem MI_Edit;
        internal MenuItem MI_Close;
        internal MenuItem MI_Exit;
        internal MenuItem MIupdate;
        internal MenuItem MI_About;
        internal TextBlock Status_TB;
        internal Rectangle focus_rect;
        internal GridSplitter LS;
        internal GridSplitter RS;
        internal Rectangle GL_Back_Rect;
        internal GLWpfControl GLW;
        internal Frame MainFrame;
        internal Button Trajectory_Btn;
        internal Button Offsets_Btn;
        internal Button Tools_Btn;
        internal Button FTS;
        internal Button SPV;
        internal Button STV;
        internal Button SFV;
        internal Button ToolChangeConfirm_Btn;
        internal TextBlock ToolChangeConf_TB;

        /// <summary>
        /// Left column: file buttons, folder and file name, the G-code view with its two line
        /// highlights, the fast-open list, the scroll bar and the MDI input line.
        /// </summary>
        internal Grid LeftGrid;
        internal Grid Open_Edit_Close_Grid;
        internal Button Open_Btn;
        internal Button Edit_Btn;
        internal Button Close_Btn;
        internal TextBlock TB_Folder;
        internal TextBlock TB_FileName;
        internal Grid GCode_Grid;
        internal Grid ContentContainer;
        /// <summary>
        /// Set as the RenderTransform of ContentContainer, so changing its offsets shifts the
        /// G-code text and both highlight rectangles together without changing their layout.
        /// </summary>
        internal TranslateTransform ContentTransform;
        internal Rectangle Current_Line_Rect;
        internal TranslateTransform CurrentLineTransform;
        internal Rectangle Selected_Line_Rect;
        internal TranslateTransform SelectedLineTransform;
        internal TextBlock GCode_TextBlock;
        internal ScrollViewer FastOpen_ScrollViewer;
        internal StackPanel FastOpen_StackPanel;
        internal ScrollBar GCode_ScrollBar;
        internal Grid MDI_Grid;
        internal TextBlock MDI_HotKey_TB;
        internal TextBox MDI_TB;

        /// <summary>
        /// Right column: six axis rows (X, Y, Z, A, B, C), each with the same seven controls in the
        /// same order, then the all-axes buttons and the active G-code text.
        /// </summary>
        internal Grid Right_Grid;
        internal Button ResetX;
        internal Button SetXDiv2;
        internal Border X_Axis_Border;
        internal TextBlock TB_Offs_X;
        internal TextBlock DTG_X;
        internal TextBlock Abs_X;
        internal TextBox X_Coord;
        internal Button ResetY;
        internal Button SetYDiv2;
        internal Border Y_Axis_Border;
        internal TextBlock TB_Offs_Y;
        internal TextBlock DTG_Y;
        internal TextBlock Abs_Y;
        internal TextBox Y_Coord;
        internal Button ResetZ;
        internal Button SetZDiv2;
        internal Border Z_Axis_Border;
        internal TextBlock TB_Offs_Z;
        internal TextBlock DTG_Z;
        internal TextBlock Abs_Z;
        internal TextBox Z_Coord;
        internal Button ResetA;
        internal Button SetADiv2;
        internal Border A_Axis_Border;
        internal TextBlock TB_Offs_A;
        internal TextBlock DTG_A;
        internal TextBlock Abs_A;
        internal TextBox A_Coord;
        internal Button ResetB;
        internal Button SetBDiv2;
        internal Border B_Axis_Border;
        internal TextBlock TB_Offs_B;
        internal TextBlock DTG_B;
        internal TextBlock Abs_B;
        internal TextBox B_Coord;
        internal Button ResetC;
        internal Button SetCDiv2;
        internal Border C_Axis_Border;
        internal TextBlock TB_Offs_C;
        internal TextBlock DTG_C;
        internal TextBlock Abs_C;
        internal TextBox C_Coord;
        internal Button HomeAll;
        internal Button SoftLimitsBtn;
        internal Button Abs_Coords_Btn;
        internal Button ResetAll;
        internal Button SetAllDiv2;
        internal TextBlock Active_GCodes_TB;

        /// <summary>
        /// Bottom area, program block: start, pause, stop and power buttons, the line number box,
        /// line count, time, status and percent.
        /// </summary>
        internal Grid Bottom_Grid;
        internal Border PC_Header;
        internal Button Start_Btn;
        internal TextBlock StartBtn_TB;
        internal Button Pause_Btn;
        internal Button Stop_Btn;
        internal Button Power_Btn;
        internal Image PowerBtnImage;
        internal DropShadowEffect PowerBtnImageDSEffect;
        internal TextBox PC_Line_TBox;
        internal TextBlock PC_Total_Lines_TB;
        internal TextBlock PC_Time;
        internal TextBlock PC_Status;
        internal TextBlock PC_Percent;

        /// <summary>
        /// Feed rate block: set and override boxes, set and actual values, minus/100%/plus buttons
        /// and a bar that reacts to mouse move, press and wheel.
        /// </summary>
        internal Border FR_Header;
        internal Grid FR_Grid;
        internal Border FR_F_Border;
        internal TextBox FR_F_TBox;
        internal Border FR_Override_Border;
        internal TextBox FR_Override_TBox;
        internal TextBlock FR_FSet_TB;
        internal TextBlock FR_SetVal_TB;
        internal TextBlock FR_Actual_TB;
        internal TextBlock FR_ActualVal_TB;
        internal Button FR_Minus_Btn;
        internal Button FR_100_percent_Btn;
        internal Button FR_Plus_Btn;
        internal Border FR_Bar;
        internal Grid FeedRateBarGrid;

        /// <summary>
        /// Spindle and coolant block, laid out the same way as the feed rate block, plus direction,
        /// mist and flood buttons.
        /// </summary>
        internal Border SC_Header;
        internal Grid SP_Grid;
        internal Border SP_Speed_Border;
        internal TextBox SP_S_TBox;
        internal Border SP_Override_Border;
        internal TextBox SP_Override_TBox;
        internal TextBlock SP_Code_TB;
        internal TextBlock SP_Status_TB;
        internal Button SP_M03_Btn;
        internal Image SpindleBtnImage;
        internal DropShadowEffect SpindleBtnImageDSEffect;
        internal Button SP_Minus_Btn;
        internal Button SP_100_percent_Btn;
        internal Button SP_Plus_Btn;
        internal Border SP_Bar;
        internal Grid SpindleBarGrid;
        internal Button SP_Rev_Btn;
        internal TextBlock SP_Cooling_Code_TB;
        internal Button SP_Mist_Btn;
        internal Button SP_Flood_Btn;

        /// <summary>
        /// Tool block: tool name and length, tool number box, probe and auto-set-Z buttons.
        /// </summary>
        internal Border Tool_Header;
        internal Grid Tool_Grid;
        internal TextBlock T_Name_TB;
        internal TextBlock T_Name_Val_TB;
        internal TextBlock T_Length_TB;
        internal TextBlock T_Length_Val_TB;
        internal Border Tool_Num_Border;
        internal TextBox T_ToolN_TBox;
        internal Button TProbe_Btn;
        internal Button AutoSetZ_Btn;

        /// <summary>
        /// Manual control block: the jog speed selector and the jog and go-to buttons arranged on
        /// one grid.
        /// </summary>
        internal Border MC_Header;
        internal Grid MC_Grid;
        internal Grid MC_Speed_Grid;
        internal Border MCSpeed_Highlight_Rect;
        internal Border MC_Speed_Select_Border;
        internal Button B_Plus_Btn;
        internal Button B_Minus_Btn;
        internal Button C_Plus_Btn;
        internal Button C_Minus_Btn;
        internal Button A_Plus_Btn;
        internal Button A_Minus_Btn;
        internal Button X_Minus_Btn;
        internal Button GoToG53Z0_Btn;
        internal Button GoToSafeZ_Btn;
        internal Button GoToZ0_Btn;
        internal Button GoToX0Y0;
        internal Button Y_Plus_Btn;
        internal Button Y_Minus_Btn;
        internal Button Z_Plus_Btn;
        internal Button Z_Minus_Btn;
        internal Button X_Plus_Btn;

        /// <summary>
        /// Twelve function key buttons, one per column of F_Grid.
        /// </summary>
        internal Grid F_Grid;
        internal Button ButtonF1;
        internal Button ButtonF2;
        internal Button ButtonF3;
        internal Button ButtonF4;
        internal Button ButtonF5;
        internal Button ButtonF6;
        internal Button ButtonF7;
        internal Button ButtonF8;
        internal Button ButtonF9;
        internal Button ButtonF10;
        internal Button ButtonF11;
        internal Button ButtonF12;

        /// <summary>
        /// Creates every element in code. The name scope must exist before the first Named call,
        /// because RegisterName on a FrameworkElement needs a scope to register into. BeginInit and
        /// EndInit bracket the build, so Initialized, subscribed here after BeginInit, is raised
        /// once at EndInit after the whole tree exists. MainGrid rows are top bar (auto), work area
        /// (star) and bottom panel (auto). Columns are left (1*), splitter (auto), center (3*),
        /// splitter (auto), right (1*). With no fixed widths, the center therefore gets 3/5 of the
        /// remaining width and each side 1/5. Content is set last, after the builders have filled
        /// MainGrid.
        /// </summary>
        private void InitializeComponent()
        {
            NameScope.SetNameScope(this, new NameScope());
            BeginInit();

            MainWindow1 = Named(this, "MainWindow1");
            AllowDrop = true;
            SizeChanged += MainWindow_SizeChanged;
            Loaded += MainWindow_Loaded;
            Drop += MainWindow_Drop;
            Closing += MainWindow_Closing;
            Initialized += MainWindow_Initialized;
            MouseDown += MainWindow_MouseDown;
            PreviewKeyDown += MainWindow_PreviewKeyDown;
            PreviewKeyUp += MainWindow_PreviewKeyUp;

            MainGrid = Named(new Grid(), "MainGrid");
            MainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            MainGrid.RowDefinitions.Add(new RowDefinition());
            MainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            MainGrid.ColumnDefinitions.Add(new ColumnDefinition());
            MainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            MainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3, GridUnitType.Star) });
            MainGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            MainGrid.ColumnDefinitions.Add(new ColumnDefinition());

            BuildTopGrid();
            BuildCenter();
            BuildLeftGrid();
            BuildRightGrid();
            BuildBottomGrid();

            Content = MainGrid;
            EndInit();
        }

        /// <summary>
        /// Puts the menu and the status text in row 0 of MainGrid, spanning all five columns.
        /// </summary>
        private void BuildTopGrid()
        {
            TopGrid = Place(MainGrid, Named(new Grid(), "TopGrid"), 0, 0, 5);
            // One auto row and two equal star columns, so the menu and Status_TB each get half the
            // bar's width.
            DefineGrid(TopGrid, 1, 2);

            var menu = Place(TopGrid, new Menu(), 0, 0);

            // The top-level menu items get no header here; only their sub-items carry handlers.
            var fileMenu = new MenuItem();
            menu.Items.Add(fileMenu);
            // File items are kept in named fields so other code can reach them; items added
            // through AddMenuItem have no name and no field.
            MI_Open = Named(new MenuItem(), "MI_Open");
            MI_Open.Click += Menu_OpenFile_Click;
            fileMenu.Items.Add(MI_Open);
            MI_Edit = Named(new MenuItem(), "MI_Edit");
            MI_Edit.Click += Menu_EditFile_Click;
            fileMenu.Items.Add(MI_Edit);
            MI_Close = Named(new MenuItem(), "MI_Close");
            MI_Close.Click += Menu_CloseFile_Click;
            fileMenu.Items.Add(MI_Close);
            MI_Exit = Named(new MenuItem(), "MI_Exit");
            MI_Exit.Click += Menu_Exit_Click;
            fileMenu.Items.Add(MI_Exit);

            var viewMenu = new MenuItem();
            menu.Items.Add(viewMenu);
            // View items: the first three share the targets of the Trajectory, Offsets and Tools
            // buttons built in BuildCenter, but go through separate menu handlers.
            AddMenuItem(viewMenu, Menu_Trajectory_Click);
            AddMenuItem(viewMenu, Menu_Offsets_Click);
            AddMenuItem(viewMenu, Menu_Tools_Click);
            AddMenuItem(viewMenu, Menu_Settings_Click);
            AddMenuItem(viewMenu, Menu_SFV_Click);

            var serviceMenu = new MenuItem();
            menu.Items.Add(serviceMenu);
            // Service items: top view, perspective view, fit to screen and the default panel sizes.
            AddMenuItem(serviceMenu, Menu_STV_Click);
            AddMenuItem(serviceMenu, Menu_SPV_Click);
            AddMenuItem(serviceMenu, Menu_FTS_Click);
            AddMenuItem(serviceMenu, Menu_DefaultPanels_Click);

            var helpMenu = new MenuItem();
            menu.Items.Add(helpMenu);
            MIupdate = Named(new MenuItem(), "MIupdate");
            MIupdate.Click += Menuupdate_Click;
            helpMenu.Items.Add(MIupdate);
            MI_About = Named(new MenuItem(), "MI_About");
            MI_About.Click += Menu_About_Click;
            helpMenu.Items.Add(MI_About);

            Status_TB = Place(TopGrid, Named(new TextBlock(), "Status_TB"), 0, 1);
        }

        /// <summary>
        /// Fills the middle row of MainGrid. Children added to the same cell (1,2) stack in the
        /// order they are added, each drawn over the ones before it: focus_rect, GL_Back_Rect, the
        /// OpenGL view, MainFrame, the view buttons and, on top, the tool change confirmation
        /// button.
        /// </summary>
        private void BuildCenter()
        {
            focus_rect = Place(MainGrid, Named(new Rectangle { Focusable = true }, "focus_rect"), 1, 2);

            // With Stretch alignment on both axes and a width of 5 in a tall row, GridSplitter's
            // automatic direction resizes columns. LS therefore trades width between the left
            // panel (column 0) and the center (column 2), and RS between the center and the right
            // panel (column 4).
            LS = Place(MainGrid, Named(new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch }, "LS"), 1, 1);
            LS.DragCompleted += SplitterL_DragCompleted;
            RS = Place(MainGrid, Named(new GridSplitter { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch }, "RS"), 1, 3);
            RS.DragCompleted += SplitterR_DragCompleted;

            GL_Back_Rect = Place(MainGrid, Named(new Rectangle(), "GL_Back_Rect"), 1, 2);

            // IsManipulationEnabled is required for WPF to raise ManipulationDelta on this
            // control. Raw touch events are also wired, so a touch can reach both the touch
            // handlers and the manipulation handler.
            GLW = Place(MainGrid, Named(new GLWpfControl { IsManipulationEnabled = true }, "GLW"), 1, 2);
            GLW.Render += GLW_Render;
            GLW.SizeChanged += GLW_SizeChanged;
            GLW.MouseDown += GLW_MouseDown;
            GLW.MouseMove += GLW_MouseMove;
            GLW.MouseUp += GLW_MouseUp;
            GLW.MouseWheel += GLW_MouseWheel;
            GLW.MouseEnter += GLW_MouseEnter;
            GLW.ManipulationDelta += GLW_ManipulationDelta;
            GLW.TouchDown += GLW_TouchDown;
            GLW.TouchUp += GLW_TouchUp;
            GLW.TouchMove += GLW_TouchMove;
            GLW.TouchEnter += GLW_TouchEnter;

            MainFrame = Place(MainGrid, Named(new Frame { Visibility = Visibility.Collapsed }, "MainFrame"), 1, 2);

            // Top-aligned horizontal strip of view buttons drawn over the 3D view in the center
            // cell.
            var viewButtons = Place(MainGrid, new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top }, 1, 2);
            Trajectory_Btn = Named(new Button(), "Trajectory_Btn");
            Trajectory_Btn.Click += Btn_Trajectory_Click;
            viewButtons.Children.Add(Trajectory_Btn);
            Offsets_Btn = Named(new Button(), "Offsets_Btn");
            Offsets_Btn.Click += Btn_Offsets_Click;
            viewButtons.Children.Add(Offsets_Btn);
            Tools_Btn = Named(new Button(), "Tools_Btn");
            Tools_Btn.Click += Btn_Tools_Click;
            viewButtons.Children.Add(Tools_Btn);
            FTS = Named(new Button(), "FTS");
            FTS.Click += Btn_FTS_Click;
            viewButtons.Children.Add(FTS);
            SPV = Named(new Button(), "SPV");
            SPV.Click += Btn_SPV_Click;
            viewButtons.Children.Add(SPV);
            STV = Named(new Button(), "STV");
            STV.Click += Btn_STV_Click;
            viewButtons.Children.Add(STV);
            SFV = Named(new Button(), "SFV");
            SFV.Click += Btn_SFV_Click;
            viewButtons.Children.Add(SFV);

            // Added last to the center cell, so when it is visible it covers everything else
            // there. Its content is a named TextBlock, so its text is changed through
            // ToolChangeConf_TB rather than through Content.
            ToolChangeConfirm_Btn = Place(MainGrid, Named(new Button { Visibility = Visibility.Collapsed }, "ToolChangeConfirm_Btn"), 1, 2);
            ToolChangeConfirm_Btn.Click += ConfirmToolChange_BtnClick;
            ToolChangeConf_TB = Named(new TextBlock(), "ToolChangeConf_TB");
            ToolChangeConfirm_Btn.Content = ToolChangeConf_TB;
        }

        /// <summary>
        /// Builds the left column. Rows 0 to 2 (file buttons, folder, file name) and row 4 (MDI
        /// line) size to content, and row 3, the G-code view, takes the remaining height.
        /// </summary>
        private void BuildLeftGrid()
        {
            LeftGrid = Place(MainGrid, Named(new Grid(), "LeftGrid"), 1, 0);
            LeftGrid.SizeChanged += LeftGrid_SizeChanged;
            LeftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            LeftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            LeftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            LeftGrid.RowDefinitions.Add(new RowDefinition());
            LeftGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            Open_Edit_Close_Grid = Place(LeftGrid, Named(new Grid(), "Open_Edit_Close_Grid"), 0, 0);
            // Three equal columns for Open, Edit and Close.
            DefineGrid(Open_Edit_Close_Grid, 1, 3);
            Open_Btn = Place(Open_Edit_Close_Grid, Named(new Button(), "Open_Btn"), 0, 0);
            Open_Btn.Click += Open_BtnClick;
            Edit_Btn = Place(Open_Edit_Close_Grid, Named(new Button(), "Edit_Btn"), 0, 1);
            Edit_Btn.Click += Edit_BtnClick;
            Close_Btn = Place(Open_Edit_Close_Grid, Named(new Button(), "Close_Btn"), 0, 2);
            Close_Btn.Click += Close_BtnClick;

            TB_Folder = Place(LeftGrid, Named(new TextBlock(), "TB_Folder"), 1, 0);
            TB_FileName = Place(LeftGrid, Named(new TextBlock(), "TB_FileName"), 2, 0);

            // ClipToBounds keeps the translated G-code content from drawing outside this grid when
            // ContentTransform moves it. IsManipulationEnabled lets touch panning raise
            // ManipulationDelta and ManipulationCompleted. Column 0 takes the content and column 1
            // sizes to the scroll bar.
            GCode_Grid = Place(LeftGrid, Named(new Grid { IsManipulationEnabled = true, ClipToBounds = true }, "GCode_Grid"), 3, 0);
            GCode_Grid.ColumnDefinitions.Add(new ColumnDefinition());
            GCode_Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            GCode_Grid.ManipulationDelta += GCode_Grid_ManipulationDelta;
            GCode_Grid.ManipulationCompleted += GCode_Grid_ManipulationCompleted;
            GCode_Grid.TouchUp += GCode_Grid_TouchUp;
            GCode_Grid.TouchDown += GCode_Grid_TouchDown;

            ContentContainer = Place(GCode_Grid, Named(new Grid(), "ContentContainer"), 0, 0);
            ContentTransform = Named(new TranslateTransform(), "ContentTransform");
            ContentContainer.RenderTransform = ContentTransform;

            // Both highlight rectangles are top-aligned, so their TranslateTransform Y offsets are
            // measured from the top of the text. Drawing order in the container is current-line
            // rectangle, then selected-line rectangle, then the text, so the text stays readable
            // over both.
            Current_Line_Rect = Place(ContentContainer, Named(new Rectangle { VerticalAlignment = VerticalAlignment.Top }, "Current_Line_Rect"), 0, 0);
            CurrentLineTransform = Named(new TranslateTransform(), "CurrentLineTransform");
            Current_Line_Rect.RenderTransform = CurrentLineTransform;

            Selected_Line_Rect = Place(ContentContainer, Named(new Rectangle { VerticalAlignment = VerticalAlignment.Top }, "Selected_Line_Rect"), 0, 0);
            SelectedLineTransform = Named(new TranslateTransform(), "SelectedLineTransform");
            Selected_Line_Rect.RenderTransform = SelectedLineTransform;

            GCode_TextBlock = Place(ContentContainer, Named(new TextBlock(), "GCode_TextBlock"), 0, 0);
            GCode_TextBlock.MouseDown += GCode_TextBlock_MouseDown;
            GCode_TextBlock.MouseWheel += GCode_TextBlock_MouseWheel;

            // Shares cell (0,0) with ContentContainer and is added after it, so when shown it
            // covers the G-code text. Preview handlers see mouse presses and wheel turns before
            // the list items inside it do.
            FastOpen_ScrollViewer = Place(GCode_Grid, Named(new ScrollViewer(), "FastOpen_ScrollViewer"), 0, 0);
            FastOpen_ScrollViewer.PreviewMouseDown += FastOpen_ScrollViewer_PreviewMouseDown;
            FastOpen_ScrollViewer.PreviewMouseWheel += FastOpen_ScrollViewer_PreviewMouseWheel;
            FastOpen_ScrollViewer.ScrollChanged += FastOpen_ScrollViewer_ScrollChanged;
            FastOpen_StackPanel = Named(new StackPanel(), "FastOpen_StackPanel");
            FastOpen_ScrollViewer.Content = FastOpen_StackPanel;

            // Vertical scroll bar in the auto column beside the text; its ValueChanged handler is
            // where scrolling of the text is driven from, as it is not tied to a ScrollViewer.
            GCode_ScrollBar = Place(GCode_Grid, Named(new ScrollBar { Orientation = Orientation.Vertical }, "GCode_ScrollBar"), 0, 1);
            GCode_ScrollBar.ValueChanged += GCode_ScrollBar_ValueChanged;

            // Hot key label in an auto column and the MDI text box filling the rest.
            // PreviewKeyDown lets the box's handler see keys such as Enter before the TextBox
            // consumes them.
            MDI_Grid = Place(LeftGrid, Named(new Grid(), "MDI_Grid"), 4, 0);
            MDI_Grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            MDI_Grid.ColumnDefinitions.Add(new ColumnDefinition());
            MDI_HotKey_TB = Place(MDI_Grid, Named(new TextBlock(), "MDI_HotKey_TB"), 0, 0);
            MDI_TB = Place(MDI_Grid, Named(new TextBox(), "MDI_TB"), 0, 1);
            MDI_TB.PreviewKeyDown += MDI_TB_PreviewKeyDown;
        }

        /// <summary>
        /// Builds the right column with eight auto rows: rows 0 to 5 hold the X, Y, Z, A, B and C
        /// axis rows, row 6 the all-axes buttons and row 7 the active G-code text. Each axis's
        /// controls are created and named first so their fields and scope names exist, and then
        /// PlaceAxisRow lays them out and wires them.
        /// </summary>
        private void BuildRightGrid()
        {
            Right_Grid = Place(MainGrid, Named(new Grid(), "Right_Grid"), 1, 4);
            DefineGrid(Right_Grid, 8, 1);

            ResetX = Named(new Button(), "ResetX");
            SetXDiv2 = Named(new Button(), "SetXDiv2");
            X_Axis_Border = Named(new Border(), "X_Axis_Border");
            TB_Offs_X = Named(new TextBlock(), "TB_Offs_X");
            DTG_X = Named(new TextBlock(), "DTG_X");
            Abs_X = Named(new TextBlock(), "Abs_X");
            X_Coord = Named(new TextBox(), "X_Coord");
            PlaceAxisRow(0, ResetX, SetXDiv2, X_Axis_Border, TB_Offs_X, DTG_X, Abs_X, X_Coord);

            ResetY = Named(new Button(), "ResetY");
            SetYDiv2 = Named(new Button(), "SetYDiv2");
            Y_Axis_Border = Named(new Border(), "Y_Axis_Border");
            TB_Offs_Y = Named(new TextBlock(), "TB_Offs_Y");
            DTG_Y = Named(new TextBlock(), "DTG_Y");
            Abs_Y = Named(new TextBlock(), "Abs_Y");
            Y_Coord = Named(new TextBox(), "Y_Coord");
            PlaceAxisRow(1, ResetY, SetYDiv2, Y_Axis_Border, TB_Offs_Y, DTG_Y, Abs_Y, Y_Coord);

            ResetZ = Named(new Button(), "ResetZ");
            SetZDiv2 = Named(new Button(), "SetZDiv2");
            Z_Axis_Border = Named(new Border(), "Z_Axis_Border");
            TB_Offs_Z = Named(new TextBlock(), "TB_Offs_Z");
            DTG_Z = Named(new TextBlock(), "DTG_Z");
            Abs_Z = Named(new TextBlock(), "Abs_Z");
            Z_Coord = Named(new TextBox(), "Z_Coord");
            PlaceAxisRow(2, ResetZ, SetZDiv2, Z_Axis_Border, TB_Offs_Z, DTG_Z, Abs_Z, Z_Coord);

            ResetA = Named(new Button(), "ResetA");
            SetADiv2 = Named(new Button(), "SetADiv2");
            A_Axis_Border = Named(new Border(), "A_Axis_Border");
            TB_Offs_A = Named(new TextBlock(), "TB_Offs_A");
            DTG_A = Named(new TextBlock(), "DTG_A");
            Abs_A = Named(new TextBlock(), "Abs_A");
            A_Coord = Named(new TextBox(), "A_Coord");
            PlaceAxisRow(3, ResetA, SetADiv2, A_Axis_Border, TB_Offs_A, DTG_A, Abs_A, A_Coord);

            ResetB = Named(new Button(), "ResetB");
            SetBDiv2 = Named(new Button(), "SetBDiv2");
            B_Axis_Border = Named(new Border(), "B_Axis_Border");
            TB_Offs_B = Named(new TextBlock(), "TB_Offs_B");
            DTG_B = Named(new TextBlock(), "DTG_B");
            Abs_B = Named(new TextBlock(), "Abs_B");
            B_Coord = Named(new TextBox(), "B_Coord");
            PlaceAxisRow(4, ResetB, SetBDiv2, B_Axis_Border, TB_Offs_B, DTG_B, Abs_B, B_Coord);

            ResetC = Named(new Button(), "ResetC");
            SetCDiv2 = Named(new Button(), "SetCDiv2");
            C_Axis_Border = Named(new Border(), "C_Axis_Border");
            TB_Offs_C = Named(new TextBlock(), "TB_Offs_C");
            DTG_C = Named(new TextBlock(), "DTG_C");
            Abs_C = Named(new TextBlock(), "Abs_C");
            C_Coord = Named(new TextBox(), "C_Coord");
            PlaceAxisRow(5, ResetC, SetCDiv2, C_Axis_Border, TB_Offs_C, DTG_C, Abs_C, C_Coord);

            // Five equal columns: home all, soft limits, absolute coordinates, reset all and set
            // all /2.
            var allAxesGrid = Place(Right_Grid, new Grid(), 6, 0);
            DefineGrid(allAxesGrid, 1, 5);
            HomeAll = Place(allAxesGrid, Named(new Button(), "HomeAll"), 0, 0);
            HomeAll.Click += Home_BtnClick;
            SoftLimitsBtn = Place(allAxesGrid, Named(new Button(), "SoftLimitsBtn"), 0, 1);
            Abs_Coords_Btn = Place(allAxesGrid, Named(new Button(), "Abs_Coords_Btn"), 0, 2);
            Abs_Coords_Btn.Click += AbsCoordsBtnClick;
            // ResetAll and SetAllDiv2 use the same handlers as the per-axis Reset and SetDiv2
            // buttons, so the sender is what tells the handler which button was pressed.
            ResetAll = Place(allAxesGrid, Named(new Button(), "ResetAll"), 0, 3);
            ResetAll.Click += Reset_BtnClick;
            SetAllDiv2 = Place(allAxesGrid, Named(new Button(), "SetAllDiv2"), 0, 4);
            SetAllDiv2.Click += SetDiv2_BtnClick;

            Active_GCodes_TB = Place(Right_Grid, Named(new TextBlock(), "Active_GCodes_TB"), 7, 0);
        }

        /// <summary>
        /// Lays out one axis row in the given Right_Grid row. The reset and set-/2 buttons sit in
        /// two auto columns and the value border fills the rest. Inside the border, offset,
        /// distance to go, absolute position and the editable coordinate box share four equal
        /// columns. The caller must have created and named all seven controls beforehand; this
        /// method only places and wires them.
        /// </summary>
        private void PlaceAxisRow(int row, Button reset, Button setDiv2, Border axisBorder, TextBlock offset, TextBlock distanceToGo, TextBlock absolute, TextBox coord)
        {
            var axisGrid = Place(Right_Grid, new Grid(), row, 0);
            axisGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            axisGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            axisGrid.ColumnDefinitions.Add(new ColumnDefinition());

            reset.Click += Reset_BtnClick;
            Place(axisGrid, reset, 0, 0);
            setDiv2.Click += SetDiv2_BtnClick;
            Place(axisGrid, setDiv2, 0, 1);

            var valuesGrid = new Grid();
            DefineGrid(valuesGrid, 1, 4);
            Place(valuesGrid, offset, 0, 0);
            Place(valuesGrid, distanceToGo, 0, 1);
            Place(valuesGrid, absolute, 0, 2);
            Place(valuesGrid, coord, 0, 3);
            // The coordinate box gets the shared focus, key and double-click handling plus
            // CoordTextChanged, the same handler for all six axes.
            WireValueBox(coord, CoordTextChanged);

            axisBorder.Child = valuesGrid;
            Place(axisGrid, axisBorder, 0, 2);
        }

        /// <summary>
        /// Bottom panel in row 2 of MainGrid, spanning all five columns. Row 0 holds the five
        /// blocks in columns 0 to 4 (program, feed rate, spindle, tool, manual control), each a
        /// fifth of the width. Row 1 holds the function keys across all five. The builders run in
        /// column order, but each places itself by explicit row and column, so the order only
        /// affects drawing order.
        /// </summary>
        private void BuildBottomGrid()
        {
            Bottom_Grid = Place(MainGrid, Named(new Grid(), "Bottom_Grid"), 2, 0, 5);
            DefineGrid(Bottom_Grid, 2, 5);

            BuildProgramBlock();
            BuildFeedRateBlock();
            BuildSpindleBlock();
            BuildToolBlock();
            BuildManualControlBlock();
            BuildFunctionKeys();
        }

        /// <summary>
        /// Program block in column 0. A header border sits above a grid of three rows and four
        /// columns: buttons in row 0, line number, total lines and time in row 1, status across
        /// three columns and percent in row 2.
        /// </summary>
        private void BuildProgramBlock()
        {
            var programBlock = Place(Bottom_Grid, new StackPanel(), 0, 0);
            PC_Header = Named(new Border(), "PC_Header");
            programBlock.Children.Add(PC_Header);

            var programGrid = new Grid();
            DefineGrid(programGrid, 3, 4);
            programBlock.Children.Add(programGrid);

            // Content is a named TextBlock so the start button's caption can be changed through
            // StartBtn_TB.
            Start_Btn = Place(programGrid, Named(new Button(), "Start_Btn"), 0, 0);
            Start_Btn.Click += PC_Start_BtnClick;
            StartBtn_TB = Named(new TextBlock(), "StartBtn_TB");
            Start_Btn.Content = StartBtn_TB;

            Pause_Btn = Place(programGrid, Named(new Button(), "Pause_Btn"), 0, 1);
            Pause_Btn.Click += PC_Pause_BtnClick;
            Stop_Btn = Place(programGrid, Named(new Button(), "Stop_Btn"), 0, 2);
            Stop_Btn.Click += PC_Stop_BtnClick;

            // The power button shows an image with a named drop shadow effect. Effects are not
            // FrameworkElements, so Named only registers the effect and does not set a Name on it.
            Power_Btn = Place(programGrid, Named(new Button(), "Power_Btn"), 0, 3);
            Power_Btn.Click += PC_Power_BtnClick;
            PowerBtnImage = Named(new Image(), "PowerBtnImage");
            PowerBtnImageDSEffect = Named(new DropShadowEffect(), "PowerBtnImageDSEffect");
            PowerBtnImage.Effect = PowerBtnImageDSEffect;
            Power_Btn.Content = PowerBtnImage;

            // The line number box is editable like the other value boxes, with its own TextChanged
            // handler.
            PC_Line_TBox = Place(programGrid, Named(new TextBox(), "PC_Line_TBox"), 1, 0);
            WireValueBox(PC_Line_TBox, PC_LineN_TBox_TextChanged);
            PC_Total_Lines_TB = Place(programGrid, Named(new TextBlock(), "PC_Total_Lines_TB"), 1, 1);
            PC_Time = Place(programGrid, Named(new TextBlock(), "PC_Time"), 1, 2);
            PC_Status = Place(programGrid, Named(new TextBlock(), "PC_Status"), 2, 0, 3);
            PC_Percent = Place(programGrid, Named(new TextBlock(), "PC_Percent"), 2, 3);
        }

        /// <summary>
        /// Feed rate block in column 1. It uses a five-row, three-column grid: feed and override
        /// boxes in row 0 columns 0 and 2, set and actual values in rows 1 and 2, minus/100%/plus
        /// in row 3, and the bar across all three columns in row 4.
        /// </summary>
        private void BuildFeedRateBlock()
        {
            var feedRateBlock = Place(Bottom_Grid, new StackPanel(), 0, 1);
            FR_Header = Named(new Border(), "FR_Header");
            feedRateBlock.Children.Add(FR_Header);

            FR_Grid = Named(new Grid(), "FR_Grid");
            DefineGrid(FR_Grid, 5, 3);
            feedRateBlock.Children.Add(FR_Grid);

            FR_F_Border = Place(FR_Grid, Named(new Border(), "FR_F_Border"), 0, 0);
            FR_F_TBox = Named(new TextBox(), "FR_F_TBox");
            WireValueBox(FR_F_TBox, TextBox_TextChanged);
            FR_F_Border.Child = FR_F_TBox;

            FR_Override_Border = Place(FR_Grid, Named(new Border(), "FR_Override_Border"), 0, 2);
            FR_Override_TBox = Named(new TextBox(), "FR_Override_TBox");
            // The override box takes the bar's wheel handler, so turning the wheel over the box
            // goes through the same code as turning it over the bar.
            WireOverrideBox(FR_Override_TBox, FR_Bar_MouseWheel);
            FR_Override_Border.Child = FR_Override_TBox;

            FR_FSet_TB = Place(FR_Grid, Named(new TextBlock(), "FR_FSet_TB"), 1, 0);
            FR_SetVal_TB = Place(FR_Grid, Named(new TextBlock(), "FR_SetVal_TB"), 1, 1);
            FR_Actual_TB = Place(FR_Grid, Named(new TextBlock(), "FR_Actual_TB"), 2, 0);
            FR_ActualVal_TB = Place(FR_Grid, Named(new TextBlock(), "FR_ActualVal_TB"), 2, 1);

            FR_Minus_Btn = Place(FR_Grid, Named(new Button(), "FR_Minus_Btn"), 3, 0);
            FR_Minus_Btn.Click += FR_Minus_BtnClick;
            FR_100_percent_Btn = Place(FR_Grid, Named(new Button(), "FR_100_percent_Btn"), 3, 1);
            FR_100_percent_Btn.Click += FR_100Percent_BtnClick;
            FR_Plus_Btn = Place(FR_Grid, Named(new Button(), "FR_Plus_Btn"), 3, 2);
            FR_Plus_Btn.Click += FR_Plus_BtnClick;

            FR_Bar = Place(FR_Grid, Named(new Border(), "FR_Bar"), 4, 0, 3);
            FR_Bar.MouseMove += FR_Bar_MouseMove;
            FR_Bar.MouseDown += FR_Bar_MouseDown;
            FR_Bar.MouseWheel += FR_Bar_MouseWheel;
            FeedRateBarGrid = Named(new Grid(), "FeedRateBarGrid");
            FR_Bar.Child = FeedRateBarGrid;
        }

        /// <summary>
        /// Spindle block in column 2, built like the feed rate block on a six-row, three-column
        /// grid. It adds the spindle code, status and start button in row 1, the direction button
        /// in row 4 and the coolant code with mist and flood buttons in row 5.
        /// </summary>
        private void BuildSpindleBlock()
        {
            var spindleBlock = Place(Bottom_Grid, new StackPanel(), 0, 2);
            SC_Header = Named(new Border(), "SC_Header");
            spindleBlock.Children.Add(SC_Header);

            SP_Grid = Named(new Grid(), "SP_Grid");
            DefineGrid(SP_Grid, 6, 3);
            spindleBlock.Children.Add(SP_Grid);

            SP_Speed_Border = Place(SP_Grid, Named(new Border(), "SP_Speed_Border"), 0, 0);
            SP_S_TBox = Named(new TextBox(), "SP_S_TBox");
            WireValueBox(SP_S_TBox, TextBox_TextChanged);
            SP_Speed_Border.Child = SP_S_TBox;

            SP_Override_Border = Place(SP_Grid, Named(new Border(), "SP_Override_Border"), 0, 2);
            SP_Override_TBox = Named(new TextBox(), "SP_Override_TBox");
            // As with feed rate, the override box takes the spindle bar's wheel handler.
            WireOverrideBox(SP_Override_TBox, SP_Bar_MouseWheel);
            SP_Override_Border.Child = SP_Override_TBox;

            SP_Code_TB = Place(SP_Grid, Named(new TextBlock(), "SP_Code_TB"), 1, 0);
            SP_Status_TB = Place(SP_Grid, Named(new TextBlock(), "SP_Status_TB"), 1, 1);

            SP_M03_Btn = Place(SP_Grid, Named(new Button(), "SP_M03_Btn"), 1, 2);
            SP_M03_Btn.Click += SP_M03_BtnClick;
            SpindleBtnImage = Named(new Image(), "SpindleBtnImage");
            SpindleBtnImageDSEffect = Named(new DropShadowEffect(), "SpindleBtnImageDSEffect");
            SpindleBtnImage.Effect = SpindleBtnImageDSEffect;
            SP_M03_Btn.Content = SpindleBtnImage;

            SP_Minus_Btn = Place(SP_Grid, Named(new Button(), "SP_Minus_Btn"), 2, 0);
            SP_Minus_Btn.Click += SP_Minus_BtnClick;
            SP_100_percent_Btn = Place(SP_Grid, Named(new Button(), "SP_100_percent_Btn"), 2, 1);
            SP_100_percent_Btn.Click += SP_100Percent_BtnClick;
            SP_Plus_Btn = Place(SP_Grid, Named(new Button(), "SP_Plus_Btn"), 2, 2);
            SP_Plus_Btn.Click += SP_Plus_BtnClick;

            SP_Bar = Place(SP_Grid, Named(new Border(), "SP_Bar"), 3, 0, 3);
            SP_Bar.MouseMove += SP_Bar_MouseMove;
            SP_Bar.MouseDown += SP_Bar_MouseDown;
            SP_Bar.MouseWheel += SP_Bar_MouseWheel;
            SpindleBarGrid = Named(new Grid(), "SpindleBarGrid");
            SP_Bar.Child = SpindleBarGrid;

            SP_Rev_Btn = Place(SP_Grid, Named(new Button(), "SP_Rev_Btn"), 4, 0);
            SP_Rev_Btn.Click += SP_Rev_BtnClick;
            SP_Cooling_Code_TB = Place(SP_Grid, Named(new TextBlock(), "SP_Cooling_Code_TB"), 5, 0);
            SP_Mist_Btn = Place(SP_Grid, Named(new Button(), "SP_Mist_Btn"), 5, 1);
            SP_Mist_Btn.Click += SP_Mist_BtnClick;
            SP_Flood_Btn = Place(SP_Grid, Named(new Button(), "SP_Flood_Btn"), 5, 2);
            SP_Flood_Btn.Click += SP_Flood_BtnClick;
        }

        /// <summary>
        /// Tool block in column 3. It is wrapped in a plain Border whose SizeChanged is watched,
        /// and its four-row, two-column grid holds name, length, the tool number box across both
        /// columns, and the probe and auto-set-Z buttons.
        /// </summary>
        private void BuildToolBlock()
        {
            var toolBlock = Place(Bottom_Grid, new Border(), 0, 3);
            toolBlock.SizeChanged += ToolBlock_SizeChanged;
            var toolPanel = new StackPanel();
            toolBlock.Child = toolPanel;

            Tool_Header = Named(new Border(), "Tool_Header");
            toolPanel.Children.Add(Tool_Header);

            Tool_Grid = Named(new Grid(), "Tool_Grid");
            DefineGrid(Tool_Grid, 4, 2);
            toolPanel.Children.Add(Tool_Grid);

            T_Name_TB = Place(Tool_Grid, Named(new TextBlock(), "T_Name_TB"), 0, 0);
            T_Name_Val_TB = Place(Tool_Grid, Named(new TextBlock(), "T_Name_Val_TB"), 0, 1);
            T_Length_TB = Place(Tool_Grid, Named(new TextBlock(), "T_Length_TB"), 1, 0);
            T_Length_Val_TB = Place(Tool_Grid, Named(new TextBlock(), "T_Length_Val_TB"), 1, 1);

            Tool_Num_Border = Place(Tool_Grid, Named(new Border(), "Tool_Num_Border"), 2, 0, 2);
            T_ToolN_TBox = Named(new TextBox(), "T_ToolN_TBox");
            WireValueBox(T_ToolN_TBox, TextBox_TextChanged);
            Tool_Num_Border.Child = T_ToolN_TBox;

            TProbe_Btn = Place(Tool_Grid, Named(new Button(), "TProbe_Btn"), 3, 0);
            TProbe_Btn.Click += TProbe_BtnClick;
            AutoSetZ_Btn = Place(Tool_Grid, Named(new Button(), "AutoSetZ_Btn"), 3, 1);
            AutoSetZ_Btn.Click += AutoSetZ_BtnClick;
        }

        /// <summary>
        /// Manual control block in column 4, on a grid of four rows and eight columns. Row 0 is the
        /// jog speed selector across all eight columns. Rows 1 and 3 hold the plus and minus
        /// buttons of A (column 0), B (1), C (2), Y (4) and Z (6). Row 2 holds X minus (3), go to
        /// X0Y0 (4), X plus (5), go to Z0 (6) and go to safe Z (7), with go to G53 Z0 in row 1
        /// column 7. X and Y thus form a cross around the X0Y0 button.
        /// </summary>
        private void BuildManualControlBlock()
        {
            var manualBlock = Place(Bottom_Grid, new StackPanel(), 0, 4);
            MC_Header = Named(new Border(), "MC_Header");
            manualBlock.Children.Add(MC_Header);

            MC_Grid = Named(new Grid(), "MC_Grid");
            DefineGrid(MC_Grid, 4, 8);
            manualBlock.Children.Add(MC_Grid);

            MC_Speed_Grid = Place(MC_Grid, Named(new Grid(), "MC_Speed_Grid"), 0, 0, 8);
            MC_Speed_Grid.MouseMove += MC_SpeedGridMouseMove;
            MC_Speed_Grid.MouseLeave += MC_SpeedGridMouseLeave;
            MC_Speed_Grid.MouseDown += MC_SpeedGridMouseDown;
            MC_Speed_Grid.MouseWheel += MC_SpeedGridMouseWheel;
            // The highlight and selection borders share the speed grid's only cell, and the
            // selection border is added second so it draws over the highlight.
            MCSpeed_Highlight_Rect = Place(MC_Speed_Grid, Named(new Border(), "MCSpeed_Highlight_Rect"), 0, 0);
            MC_Speed_Select_Border = Place(MC_Speed_Grid, Named(new Border(), "MC_Speed_Select_Border"), 0, 0);

            B_Plus_Btn = CreateJogButton("B_Plus_Btn", 1, 1);
            B_Minus_Btn = CreateJogButton("B_Minus_Btn", 3, 1);
            C_Plus_Btn = CreateJogButton("C_Plus_Btn", 1, 2);
            C_Minus_Btn = CreateJogButton("C_Minus_Btn", 3, 2);
            A_Plus_Btn = CreateJogButton("A_Plus_Btn", 1, 0);
            A_Minus_Btn = CreateJogButton("A_Minus_Btn", 3, 0);
            X_Minus_Btn = CreateJogButton("X_Minus_Btn", 2, 3);

            GoToG53Z0_Btn = Place(MC_Grid, Named(new Button(), "GoToG53Z0_Btn"), 1, 7);
            GoToG53Z0_Btn.Click += GoToG53Z0_BtnClick;
            GoToSafeZ_Btn = Place(MC_Grid, Named(new Button(), "GoToSafeZ_Btn"), 2, 7);
            GoToSafeZ_Btn.Click += GoToSafeZ_BtnClick;
            GoToZ0_Btn = Place(MC_Grid, Named(new Button(), "GoToZ0_Btn"), 2, 6);
            GoToZ0_Btn.Click += GoToZ0_BtnClick;
            GoToX0Y0 = Place(MC_Grid, Named(new Button(), "GoToX0Y0"), 2, 4);
            GoToX0Y0.Click += GoToX0Y0_BtnClick;

            Y_Plus_Btn = CreateJogButton("Y_Plus_Btn", 1, 4);
            Y_Minus_Btn = CreateJogButton("Y_Minus_Btn", 3, 4);
            Z_Plus_Btn = CreateJogButton("Z_Plus_Btn", 1, 6);
            Z_Minus_Btn = CreateJogButton("Z_Minus_Btn", 3, 6);
            X_Plus_Btn = CreateJogButton("X_Plus_Btn", 2, 5);
        }

        /// <summary>
        /// Function keys in row 1 of Bottom_Grid, across all five columns, as twelve equal columns
        /// numbered F1 to F12 left to right.
        /// </summary>
        private void BuildFunctionKeys()
        {
            F_Grid = Place(Bottom_Grid, Named(new Grid(), "F_Grid"), 1, 0, 5);
            DefineGrid(F_Grid, 1, 12);

            ButtonF1 = CreateFunctionButton("ButtonF1", 0);
            ButtonF1.Click += ButtonF1Click;
            ButtonF2 = CreateFunctionButton("ButtonF2", 1);
            ButtonF2.Click += ButtonF2_Click;
            ButtonF3 = CreateFunctionButton("ButtonF3", 2);
            ButtonF3.Click += ButtonF3_Click;
            ButtonF4 = CreateFunctionButton("ButtonF4", 3);
            ButtonF4.Click += ButtonF4_Click;
            ButtonF5 = CreateFunctionButton("ButtonF5", 4);
            ButtonF6 = CreateFunctionButton("ButtonF6", 5);
            ButtonF7 = CreateFunctionButton("ButtonF7", 6);
            ButtonF8 = CreateFunctionButton("ButtonF8", 7);
            ButtonF9 = CreateFunctionButton("ButtonF9", 8);
            ButtonF9.Click += ButtonF9Click;
            ButtonF10 = CreateFunctionButton("ButtonF10", 9);
            ButtonF10.Click += ButtonF10Click;
            ButtonF11 = CreateFunctionButton("ButtonF11", 10);
            ButtonF11.Click += ButtonF11Click;
            ButtonF12 = CreateFunctionButton("ButtonF12", 11);
            ButtonF12.Click += ButtonF12Click;
        }

        /// <summary>
        /// Jog buttons use PreviewMouseDown and PreviewMouseUp rather than Click. A Button marks
        /// the left mouse press as handled, so a bubbling MouseDown handler would not be called,
        /// and jogging needs both the press and the release, not a single click. All jog buttons
        /// share these two handlers, so the handlers tell axis and direction apart by the sender.
        /// </summary>
        private Button CreateJogButton(string name, int row, int column)
        {
            var button = Place(MC_Grid, Named(new Button(), name), row, column);
            button.PreviewMouseDown += AxisBtnDown;
            button.PreviewMouseUp += AxisBtnUp;
            return button;
        }

        /// <summary>
        /// Places a named button in row 0 of F_Grid at the given column.
        /// </summary>
        private Button CreateFunctionButton(string name, int column)
        {
            return Place(F_Grid, Named(new Button(), name), 0, column);
        }

        /// <summary>
        /// Wiring for editable value boxes: double-click, losing focus and KeyDown go to the shared
        /// handlers, and only TextChanged differs per box.
        /// </summary>
        private void WireValueBox(TextBox box, TextChangedEventHandler textChanged)
        {
            box.MouseDoubleClick += TextBox_MouseDoubleClick;
            box.LostFocus += TextBox_LostFocus;
            box.TextChanged += textChanged;
            box.KeyDown += TextBox_KeyDown;
        }

        /// <summary>
        /// Wiring for override percent boxes. Unlike value boxes they react to the mouse wheel
        /// through the given bar handler and to PreviewMouseDown instead of double-click, and
        /// TextChanged always goes to the shared TextBox_TextChanged.
        /// </summary>
        private void WireOverrideBox(TextBox box, MouseWheelEventHandler mouseWheel)
        {
            box.LostFocus += TextBox_LostFocus;
            box.MouseWheel += mouseWheel;
            box.TextChanged += TextBox_TextChanged;
            box.PreviewMouseDown += Percent_TBoxPreviewMouseDown;
            box.KeyDown += TextBox_KeyDown;
        }

        /// <summary>
        /// Adds an unnamed menu item with a click handler; it is not registered in the name scope,
        /// so FindName cannot reach it.
        /// </summary>
        private static MenuItem AddMenuItem(MenuItem parent, RoutedEventHandler click)
        {
            var item = new MenuItem();
            item.Click += click;
            parent.Items.Add(item);
            return item;
        }

        /// <summary>
        /// Registers the element under the name in the window's name scope and returns it, so
        /// callers can assign it to a field in one expression. The Name property exists only on
        /// FrameworkElement; other objects such as TranslateTransform and DropShadowEffect are
        /// still registered, so FindName finds them too. Registering the same name twice in the
        /// scope throws, so every name passed here must be unique.
        /// </summary>
        private T Named<T>(T element, string name) where T : DependencyObject
        {
            if (element is FrameworkElement frameworkElement)
            {
                frameworkElement.Name = name;
            }
            RegisterName(name, element);
            return element;
        }

        /// <summary>
        /// Sets the element's Grid row and column, and its column span only when it is greater than
        /// 1, then adds it to the parent and returns it. Grid clamps an index past its last row or
        /// column to the last one, so a wrong index lands in an edge cell rather than failing.
        /// Adding an element that already has a parent throws, so each element may be placed only
        /// once.
        /// </summary>
        private static T Place<T>(Panel parent, T child, int row, int column, int columnSpan = 1) where T : UIElement
        {
            Grid.SetRow(child, row);
            Grid.SetColumn(child, column);
            if (columnSpan > 1)
            {
                Grid.SetColumnSpan(child, columnSpan);
            }
            parent.Children.Add(child);
            return child;
        }

        /// <summary>
        /// Adds the given number of auto-height rows and equal star-width columns. For example
        /// DefineGrid(F_Grid, 1, 12) gives one row as tall as its tallest button and twelve columns
        /// of 1/12 of the width each. Definitions are added to any that already exist, so each grid
        /// should be defined once.
        /// </summary>
        private static void DefineGrid(Grid grid, int rows, int columns)
        {
            for (int i = 0; i < rows; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            for (int i = 0; i < columns; i++)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition());
            }
        }
    }
}
