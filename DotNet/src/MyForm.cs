/*
 * Builds the main MDI window: a Fill panel, a File/Edit/View/Help main menu of MyMenuItem entries,
 * a status bar with one spring panel, a flat toolbar, open, save and print-preview dialogs, and
 * image lists loaded from embedded bitmaps. Each submenu item's Select event copies its
 * StatusBarText into the status panel, and MenuComplete puts back the idle text "Готово". Toolbar
 * buttons keep a reference to a menu item and forward clicks through PerformClick, so the toolbar
 * and the menu reach the same handler. The View items show or hide the status bar and toolbar by
 * detaching and reattaching them. Every handler except Exit is protected virtual, so a derived
 * form can override it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace DotNet
{
	public class MyForm : Form
	{
		/// <summary>
		/// Content area of the form, docked Fill so it takes the space the toolbar and status bar
		/// leave.
		/// </summary>
		protected System.Windows.Forms.Panel pnlView;

		protected System.Windows.Forms.MainMenu mnuMain;
		protected MyMenuItem mnuFile;
		protected MyMenuItem mnuFileNew;
		protected MyMenuItem mnuFileOpen;
		protected MyMenuItem mnuFileSave;
		protected MyMenuItem mnuFileSaveAs;
		protected MyMenuItem mnuFilePrint;
		protected MyMenuItem mnuFileExit;
		protected MyMenuItem mnuEdit;
		protected MyMenuItem mnuEditUndo;
		protected MyMenuItem mnuEditCut;
		protected MyMenuItem mnuEditCopy;
		protected MyMenuItem mnuEditPaste;
		protected MyMenuItem mnuView;
		protected MyMenuItem mnuViewShowStatusbar;
		protected MyMenuItem mnuViewShowToolbar;
		protected MyMenuItem mnuHelp;
		protected MyMenuItem mnuHelpAbout;

		/// <summary>
		/// Host of the single status panel below, whose Text is written by mi_Select and
		/// MyForm_MenuComplete.
		/// </summary>
		protected StatusBar sbrMain;
		protected StatusBarPanel sbrMainMain;
		protected ToolBar tbrMain;
		/// <summary>
		/// Each of these buttons has its Menu set to the menu item whose Click it replays.
		/// </summary>
		protected MyToolBarButton tbrMainNew;
		protected MyToolBarButton tbrMainOpen;
		protected MyToolBarButton tbrMainSave;
		protected MyToolBarButton tbrMainCut;
		protected MyToolBarButton tbrMainCopy;
		protected MyToolBarButton tbrMainPaste;
		protected MyToolBarButton tbrMainPrint;
		protected MyToolBarButton tbrMainAbout;
		/// <summary>
		/// Supplies the toolbar glyphs, addressed by each button's ImageIndex.
		/// </summary>
		protected ImageList imgToolBar;
		protected ImageList imgListSmall;
		protected ImageList imgListLarge;

		/// <summary>
		/// One dialog serves both Save and Save As, so the file name picked last stays in its
		/// FileName for the next call.
		/// </summary>
		protected SaveFileDialog dlgSave;
		protected OpenFileDialog dlgOpen;
		protected PrintPreviewDialog dlgPrint;

		public MyForm() {
			Text = "Tamplate";
			Size = new System.Drawing.Size(800, 600);
			// Bounds for user resizing; the starting 800 by 600 lies within 790 by 350 and 1024 by
			// 768.
			MinimumSize = new System.Drawing.Size(790, 350);
			MaximumSize = new System.Drawing.Size(1024, 768);
			Location = new System.Drawing.Point(100, 100);
			// Location is honoured only with Manual start position; otherwise the system chooses
			// where the window opens.
			StartPosition = System.Windows.Forms.FormStartPosition.Manual;

			this.Resize += new System.EventHandler(this.MyForm_Resize);
			// Repaints the whole form on every resize instead of only the newly exposed strip.
			ResizeRedraw = true;
			// Lets the form host MDI child forms.
			IsMdiContainer = true;
			// MenuComplete fires when the menu loop ends, so the text set by mi_Select is replaced
			// when the menu closes.
			this.MenuComplete += new System.EventHandler(this.MyForm_MenuComplete);

			dlgOpen = new OpenFileDialog();
			// The dialog refuses names of files or folders that do not exist.
			dlgOpen.CheckFileExists = true;
			dlgOpen.CheckPathExists = true;
			// Filter is description|pattern pairs: two entries, *.smm files and all files.
			dlgOpen.Filter =  @"some|*.smm|Все файлы|*.*";
			// FilterIndex counts from 1, so 1 preselects the *.smm entry.
			dlgOpen.FilterIndex = 1;
			dlgOpen.Title = "Открытие";
			dlgSave = new SaveFileDialog();
			dlgSave.OverwritePrompt = true;
			dlgSave.Filter =  @"some|*.smm|Все файлы|*.*";
			dlgSave.FilterIndex = 1;
			// Appended when the user types a name without extension, e.g. "data" is saved as
			// "data.smm".
			dlgSave.DefaultExt = "smm";
			dlgSave.Title = "Сохранение";

			dlgPrint = new PrintPreviewDialog();

			pnlView = new System.Windows.Forms.Panel();
			pnlView.Dock = System.Windows.Forms.DockStyle.Fill;
			pnlView.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
			// The panel is added before the status bar and toolbar; docking lays out later
			// controls first, so this Fill panel gets only what they leave.
			pnlView.Parent = this;

			imgListSmall = new ImageList();
			imgListLarge = new ImageList();
			// Bitmap(Type, string) prefixes the type's namespace, so "res.HAPPY.BMP" is looked up
			// as the embedded resource "DotNet.res.HAPPY.BMP" in MyForm's assembly.
			Type thisType = typeof(MyForm);
			string[] sImages = { "HAPPY.BMP"};
			// A resource that cannot be loaded throws; the message is shown and the loop stops, so
			// later names are not added, yet construction goes on.
			try
			{
				for (int i = 0; i < sImages.Length; i++)
				{
					Bitmap img = new Bitmap(thisType,"res." + sImages[i]);
					imgListSmall.Images.Add(img);
					imgListLarge.Images.Add(img);
				}
			}catch(Exception ex) {
				MessageBox.Show(ex.Message);
			}
			imgListSmall.ImageSize = new Size(20,20);
			imgListLarge.ImageSize = new Size(24,24);
			// Pixels of RGB 192,192,192 (light gray) are drawn as transparent.
			imgListSmall.TransparentColor = Color.FromArgb(192,192,192);
			imgListLarge.TransparentColor = Color.FromArgb(192,192,192);

			mnuMain = new MainMenu();
			// "&" marks the next letter as the Alt access key, here Ф.
			mnuFile = new MyMenuItem("&Файл");
			mnuMain.MenuItems.Add(mnuFile);
	
			mnuFileNew = new MyMenuItem("&Новый"); 
			mnuFileNew.Shortcut = Shortcut.CtrlN;
			// Shown in the status panel by mi_Select and copied into a toolbar tooltip further
			// down.
			mnuFileNew.StatusBarText = "Создать новый проэкт";
			mnuFileNew.Click += new EventHandler(mnuFileNew_Click);
			mnuFile.MenuItems.Add(mnuFileNew);

			mnuFileOpen = new MyMenuItem("&Открыть"); 
			mnuFileOpen.Shortcut = Shortcut.CtrlO;
			mnuFileOpen.StatusBarText = "Открыть базу";
			mnuFileOpen.Click += new EventHandler(mnuFileOpen_Click);
			mnuFile.MenuItems.Add(mnuFileOpen);

			mnuFileSave = new MyMenuItem("&Сохранить"); 
			mnuFileSave.Shortcut = Shortcut.CtrlS;
			mnuFileSave.StatusBarText = "Сохранить базу";
			mnuFileSave.Click += new EventHandler(mnuFileSave_Click);
			mnuFile.MenuItems.Add(mnuFileSave);

			mnuFileSaveAs = new MyMenuItem("&Сохранить как"); 
			mnuFileSaveAs.StatusBarText = "Сохранить как...";
			mnuFileSaveAs.Click += new EventHandler(mnuFileSaveAs_Click);
			mnuFile.MenuItems.Add(mnuFileSaveAs);

			// An item whose text is "-" is drawn as a separator line; the Select-wiring loop below
			// skips items by that same text.
			mnuFile.MenuItems.Add(new MyMenuItem("-"));

			mnuFilePrint = new MyMenuItem("&Печать"); 
			mnuFilePrint.Shortcut = Shortcut.CtrlP;
			mnuFilePrint.StatusBarText = "Печать базы";
			mnuFilePrint.Click += new EventHandler(mnuFilePrint_Click);
			mnuFile.MenuItems.Add(mnuFilePrint);

			mnuFile.MenuItems.Add(new MyMenuItem("-"));

			mnuFileExit = new MyMenuItem("В&ыход"); 
			mnuFileExit.Shortcut = Shortcut.AltF4;
			mnuFileExit.StatusBarText = "Выход из программы";
			mnuFileExit.Click += new EventHandler(mnuFileExit_Click);
			mnuFile.MenuItems.Add(mnuFileExit);

			mnuEdit = new MyMenuItem("&Правка");
			mnuMain.MenuItems.Add(mnuEdit);
	
			mnuEditUndo = new MyMenuItem("&Назад");
			mnuEditUndo.StatusBarText = "Назад";
			mnuEditUndo.Shortcut = Shortcut.CtrlZ;
			mnuEditUndo.Click += new EventHandler(mnuEditUndo_Click);
			mnuEdit.MenuItems.Add(mnuEditUndo);

			mnuEdit.MenuItems.Add(new MyMenuItem("-"));

			mnuEditCut = new MyMenuItem("&Вырезать");
			mnuEditCut.StatusBarText = "Вырезать";
			mnuEditCut.Shortcut = Shortcut.CtrlL;
			mnuEditCut.Click += new EventHandler(mnuEditCut_Click);
			mnuEdit.MenuItems.Add(mnuEditCut);

			mnuEditCopy = new MyMenuItem("&Копировать");
			mnuEditCopy.StatusBarText = "Копировать";
			mnuEditCopy.Shortcut = Shortcut.CtrlC;
			mnuEditCopy.Click += new EventHandler(mnuEditCopy_Click);
			mnuEdit.MenuItems.Add(mnuEditCopy);

			mnuEditPaste = new MyMenuItem("&Вставить");
			mnuEditPaste.StatusBarText = "Вставить";
			mnuEditPaste.Shortcut = Shortcut.CtrlV;
			mnuEditPaste.Click += new EventHandler(mnuEditPaste_Click);
			mnuEdit.MenuItems.Add(mnuEditPaste);

			mnuView = new MyMenuItem("&Вид");
			mnuMain.MenuItems.Add(mnuView);
	
			mnuViewShowStatusbar = new MyMenuItem("&СтатусБар");
			// Starts checked because the status bar starts attached; its Click handler flips both
			// together.
			mnuViewShowStatusbar.Checked = true;
			mnuViewShowStatusbar.StatusBarText = "Показывать СтатусБар";
			mnuViewShowStatusbar.Click += new EventHandler(mnuViewShowStatusbar_Click);
			mnuView.MenuItems.Add(mnuViewShowStatusbar);

			mnuViewShowToolbar = new MyMenuItem("&Тулбар");
			mnuViewShowToolbar.Checked = true;
			mnuViewShowToolbar.StatusBarText = "Показывать Тулбар";
			mnuViewShowToolbar.Click += new EventHandler(mnuViewShowToolbar_Click);
			mnuView.MenuItems.Add(mnuViewShowToolbar);

			mnuHelp = new MyMenuItem("&Помощь");
			mnuMain.MenuItems.Add(mnuHelp);
	
			mnuHelpAbout = new MyMenuItem("&О програме");
			mnuHelpAbout.Shortcut = Shortcut.F1;
			mnuHelpAbout.StatusBarText = "О програме";
			mnuHelpAbout.Click += new EventHandler(mnuHelpAbout_Click);
			mnuHelp.MenuItems.Add(mnuHelpAbout);

			Menu = mnuMain;

			// Walks two levels, top menus then their items, and attaches mi_Select to each
			// non-separator item. Top-level headings such as Файл get no handler, and any item
			// added after this loop would get none either.
			for (int i1 = 0; i1 < mnuMain.MenuItems.Count; i1++)
			{
				MenuItem miTemp = mnuMain.MenuItems[i1];
				for (int i2 = 0; i2 < miTemp.MenuItems.Count; i2++)
				{
					MenuItem miTemp2 = miTemp.MenuItems[i2];
					if (miTemp2.Text != "-")
						miTemp2.Select+=new EventHandler(mi_Select);
				}
			} 

			// ShowPanels makes the bar draw its Panels collection rather than its own Text.
			sbrMain = new System.Windows.Forms.StatusBar(); //panels
			sbrMain.ShowPanels= true;
			sbrMain.SizingGrip = false;
			sbrMain.Parent = this;
			sbrMainMain = new StatusBarPanel();
			sbrMainMain.BorderStyle = System.Windows.Forms.StatusBarPanelBorderStyle.None;
			// Spring makes the panel take all the width left in the bar.
			sbrMainMain.AutoSize = StatusBarPanelAutoSize.Spring;
			sbrMainMain.Text = "Готово";
			sbrMain.Panels.Add(sbrMainMain);
	
			imgToolBar = new ImageList();
			// The order of names sets image indices 0 to 7, which the ImageIndex values below rely
			// on: NEW is 0, OPEN 1, and so on up to HELP at 7.
			string[] sToolbarImages = {"NEW.BMP","OPEN.BMP","SAVE.BMP","CUT.BMP","COPY.BMP","PASTE.BMP","PRINT.BMP","HELP.BMP"};
			try
			{
				for (int i = 0; i < sToolbarImages.Length; i++)
				{
					Bitmap img = new Bitmap(thisType,"res." + sToolbarImages[i]);
					imgToolBar.Images.Add(img);
				}
			}catch(Exception ex) {
				MessageBox.Show(ex.Message);
			}
	
			tbrMain = new ToolBar();
			tbrMain.ImageList = imgToolBar;
			tbrMain.Appearance = ToolBarAppearance.Flat;
			tbrMain.Divider = true;
			tbrMain.Parent = this;
			tbrMain.ButtonClick += new ToolBarButtonClickEventHandler(tbrMain_ButtonClick);

			tbrMainNew = new MyToolBarButton();
			tbrMainNew.ImageIndex = 0;
			tbrMainNew.Menu = mnuFileNew;
			// The tooltip is copied once here, so a later change to the menu item's StatusBarText
			// does not reach it.
			tbrMainNew.ToolTipText = tbrMainNew.Menu.StatusBarText;
			tbrMain.Buttons.Add(tbrMainNew);
	
			tbrMainOpen = new MyToolBarButton();
			tbrMainOpen.ImageIndex = 1;
			tbrMainOpen.Menu = mnuFileOpen;
			tbrMainOpen.ToolTipText = tbrMainOpen.Menu.StatusBarText;
			tbrMain.Buttons.Add(tbrMainOpen);

			tbrMainSave = new MyToolBarButton();
			tbrMainSave.ImageIndex = 2;
			tbrMainSave.Menu = mnuFileSave;
			tbrMainSave.ToolTipText = tbrMainSave.Menu.StatusBarText;
			tbrMain.Buttons.Add(tbrMainSave);

			// Separators are plain ToolBarButton instances with no Menu.
			ToolBarButton tbrMainSep1 = new ToolBarButton();
			tbrMainSep1.Style = ToolBarButtonStyle.Separator;
			tbrMain.Buttons.Add(tbrMainSep1);

			tbrMainCut = new MyToolBarButton();
			tbrMainCut.ImageIndex = 3;
			tbrMainCut.Menu = mnuEditCut;
			tbrMainCut.ToolTipText = tbrMainCut.Menu.StatusBarText;
			tbrMain.Buttons.Add(tbrMainCut);

			tbrMainCopy = new MyToolBarButton();
			tbrMainCopy.ImageIndex = 4;
			tbrMainCopy.Menu = mnuEditCopy;
			tbrMainCopy.ToolTipText = tbrMainCopy.Menu.StatusBarText;
			tbrMain.Buttons.Add(tbrMainCopy);

			tbrMainPaste = new MyToolBarButton();
			tbrMainPaste.ImageIndex = 5;
			tbrMainPaste.Menu = mnuEditPaste;
			tbrMainPaste.ToolTipText = tbrMainPaste.Menu.StatusBarText;
			tbrMain.Buttons.Add(tbrMainPaste);

			ToolBarButton tbrMainSep2 = new ToolBarButton();
			tbrMainSep2.Style = ToolBarButtonStyle.Separator;
			tbrMain.Buttons.Add(tbrMainSep2);

			tbrMainPrint = new MyToolBarButton();
			tbrMainPrint.ImageIndex = 6;
			tbrMainPrint.Menu = mnuFilePrint;
			tbrMainPrint.ToolTipText = tbrMainPrint.Menu.StatusBarText;
			tbrMain.Buttons.Add(tbrMainPrint);

			ToolBarButton tbrMainSep3 = new ToolBarButton();
			tbrMainSep3.Style = ToolBarButtonStyle.Separator;
			tbrMain.Buttons.Add(tbrMainSep3);

			tbrMainAbout = new MyToolBarButton();
			tbrMainAbout.ImageIndex = 7;
			tbrMainAbout.Menu = mnuHelpAbout;
			tbrMainAbout.ToolTipText = tbrMainAbout.Menu.StatusBarText;
			tbrMain.Buttons.Add(tbrMainAbout);
		}
		protected virtual void MyForm_Resize(object sender, System.EventArgs e)
		{
		}

		/// <summary>
		/// Resets the status panel to its idle text when a menu closes, undoing what mi_Select
		/// wrote.
		/// </summary>
		protected virtual void MyForm_MenuComplete(object sender, System.EventArgs e)
		{
			sbrMainMain.Text = "Готово";
		}
		protected virtual void mnuFileNew_Click(object sender, System.EventArgs e)
		{
		}

		protected virtual void mnuFileOpen_Click(object sender, System.EventArgs e)
		{
			// Modal; it returns OK only when the user confirms a file, whose path is then in
			// dlgOpen.FileName.
			if (dlgOpen.ShowDialog()==System.Windows.Forms.DialogResult.OK)
			{
			}
		}

		protected virtual void mnuFileSave_Click(object sender, System.EventArgs e)
		{
			if (dlgSave.ShowDialog()==System.Windows.Forms.DialogResult.OK)
			{
			}
		}

		private void mnuFileExit_Click(object sender, System.EventArgs e)
		{
			// Closes all forms and ends the message loop, so Application.Run in Main returns.
			Application.Exit();
		}
		
		protected virtual void mnuHelpAbout_Click(object sender, System.EventArgs e)
		{
			MessageBox.Show("This is my .net window");
		}

		/// <summary>
		/// The cast holds because the constructor attaches this handler only to MyMenuItem entries.
		/// </summary>
		protected virtual void mi_Select(object sender, System.EventArgs e)
		{
			MyMenuItem mi = (MyMenuItem)sender;
			sbrMainMain.Text = mi.StatusBarText;
		}

		/// <summary>
		/// Replays the linked menu item's Click, e.g. the button with ImageIndex 1 ends in
		/// mnuFileOpen_Click and shows the open dialog.
		/// </summary>
		protected virtual void tbrMain_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
		{
			MyToolBarButton btn = (MyToolBarButton)e.Button;
			btn.Menu.PerformClick();
		}

		/// <summary>
		/// Keeps the check mark and the status bar in step: Parent = null detaches the bar from the
		/// form, Parent = this adds it back, and the Fill panel grows or shrinks to match.
		/// </summary>
		protected virtual void mnuViewShowStatusbar_Click(object sender, System.EventArgs e)
		{
			MyMenuItem mi = (MyMenuItem)sender;
			if (mi.Checked)
			{
				mi.Checked = false;
				sbrMain.Parent = null;
			}
			else
			{
				mi.Checked = true;
				sbrMain.Parent = this;
			}
		}

		/// <summary>
		/// Same toggle for the toolbar; when reattached it goes to the end of Controls again, so it
		/// still docks before the Fill panel.
		/// </summary>
		protected virtual void mnuViewShowToolbar_Click(object sender, System.EventArgs e)
		{
			MyMenuItem mi = (MyMenuItem)sender;
			if (mi.Checked)
			{
				mi.Checked = false;
				tbrMain.Parent = null;
			}
			else
			{
				mi.Checked = true;
				tbrMain.Parent = this;
			}
		}

		protected virtual void mnuFilePrint_Click(object sender, System.EventArgs e)
		{
			if (dlgPrint.ShowDialog()==System.Windows.Forms.DialogResult.OK)
			{
			}
		}
		
		protected virtual void mnuEditUndo_Click(object sender, System.EventArgs e)
		{
		}

		protected virtual void mnuEditCut_Click(object sender, System.EventArgs e)
		{
		}

		protected virtual void mnuEditCopy_Click(object sender, System.EventArgs e)
		{
		}

		protected virtual void mnuEditPaste_Click(object sender, System.EventArgs e)
		{
		}

		protected virtual void mnuFileSaveAs_Click(object sender, System.EventArgs e)
		{
			// Shares dlgSave with Save, so both start from the last chosen name.
			if (dlgSave.ShowDialog()==System.Windows.Forms.DialogResult.OK)
			{
			}
		}
	}
}
