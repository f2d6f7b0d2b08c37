using System;
using System.Linq;
using System.Net.Http;
using Windows.UI.Xaml;
using Windows.UI.Text;
using Windows.UI;
using Windows.UI.Popups;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.ApplicationModel;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Input;
using Windows.UI.Core;
using Windows.Storage;
using Windows.ApplicationModel.Core;
using Windows.Networking;
using System.IO;
using Windows.Graphics.Display;
using Windows.Foundation;

namespace Dalvidex.DalvidexUtils
{
    /// <summary>
    /// Catalogue of the names, markers, defaults and masks that the parts reading the settings
    /// compare against. Every string here is an exact key or value. Changing its spelling changes
    /// which settings are recognised, and settings written with the old spelling stop matching.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Members declared const are copied into each calling assembly when it is built. After
        /// changing one of these texts, every project that uses it must be rebuilt, or it keeps
        /// comparing against the old text.
        /// </summary>
        public const String AUTO_SELECTED_ITEM = "auto-selecteditem";
        public const String PROP_ATTR_ONSCROLL = "onscroll";
        public const String PROP_ATTR_ONCLICK = "onclick";
        public const String PROP_ATTR_ONTEXTCHANGED = "ontextchanged";
        public const String PROP_ATTR_ONFOCUSCHANGED = "onfocuschanged";
        /// <summary>
        /// 'text-border-corner-radius' follows the 'text-' prefix of the text-border-* family,
        /// while 'border-corner-radius' belongs with the border-* family.
        /// </summary>
        public const String PROP_ATTR_CORNER_RADIUS = "border-corner-radius";
        public const String PROP_ATTR_TEXT_CORNER_RADIUS = "text-border-corner-radius";
        /// <summary>
        /// Macros are wrapped in '##' at both ends. The closing '##' keeps '##EXIT##' from being a
        /// prefix of '##EXITAPP##': after '##EXIT', one has '#' and the other 'A'.
        /// </summary>
        public const String MACRO_BACK = "##BACK##";
        public const String MACRO_ALL = "##ALL##"; 
        public const String MACRO_EXIT = "##EXIT##";
        public const String MACRO_DEFAULT = "##DEFAULT##";
        public const String MACRO_ACCEPT = "##ACCEPT##";
        public const String MACRO_CANCEL = "##CANCEL##";
        public const String MACRO_LOGIN_USERCOLL = "##LOGIN_USERCOLL##";
        public const String MACRO_LOGIN_NEWUSER = "##LOGIN_NEWUSER##";
        public const String MACRO_LOGIN_NEWPASS = "##LOGIN_NEWPASS##";
        public const String MACRO_LOGIN_START = "##LOGIN_START##";
        public const String MACRO_EXITAPP = "##EXITAPP##";
        public const String MACRO_HOME = "##HOME##";
        public const String MACRO_SAVE = "##SAVE##";
        public const String MACRO_ADD = "##ADD##";
        public const String MACRO_EDIT = "##EDIT##";
        public const String MACRO_DELETE = "##DELETE##";
        public const String MACRO_BING_MAPS_KEY = "##BING_MAPS_KEY##";

        public const String NODE_NAME_INCLUDE = "include";

        /// <summary>
        /// The class has no instance state: every member is static or const, so an instance created
        /// here carries nothing.
        /// </summary>
        public Utils()
        {

        }

        /// <summary>
        /// From here on the values are static fields, not const. They are read at run time, so
        /// callers see a change without being rebuilt. They cannot be used as switch case labels or
        /// as attribute arguments, because both require constants.
        /// </summary>
        public static string PHONE_DEVICE = "phone";                           //variable defines phone device
        public static string TABLET_DEVICE = "tablet";                         //variable defines tablet device
        public static string MINI_DEVICE = "mini";                             //variable defines minitablet device
        public static string WEB_DEVICE = "web";                               //variable defines webpage execution
        public static string DEVICE_ORIENTATION_VERTICAL = "vertical";         //orientation = vertical
        public static string DEVICE_ORIENTATION_HORIZONTAL = "horizontal";     //orientation = horizontal
        public static string DEVICE_RESOLUTION_LOW = "ldpi";                   //low resolution device
        public static string DEVICE_RESOLUTION_MEDIUM = "mdpi";                //medium resolution device
        public static string DEVICE_RESOLUTION_HIGH = "hdpi";                  //high resolution device
        public static string LAST_EXECUTED_APP_DEFAULT_NAME = "try";           //default application name
        /// <summary>
        /// Files written earlier hold the keys 'appname' and 'user' (the two fields below).
        /// Renaming those keys means earlier files no longer match for these fields.
        /// </summary>
        public static string LAST_EXECUTED_APP_FILE_NAME = "lastexecuted.ini"; //file name used to store last executed app
        public static string LAST_EXECUTED_APP_FIELD_NAME = "appname";         //line that stores appName inside file
        public static string LAST_EXECUTED_USER_FIELD_NAME = "user";           //line that stores the user inside file
        public static string APPW_PROPS = "props";                             //attribute used when app properties has 
                                                                               //changed it has by default the value 'props'

        //collection definitions
        public static string COLL_NODE_SELECTEDITEM = "selecteditem";                    //name of the collection selected item
        public static string METHOD_EXECUTENODE = "executenode";                         //cmd to execute a xmlnode
        public static string METHOD_FIREEVENT = "fireevent";                             //cmd name to fire a generic event
        public static string METHOD_START_NAVIGATOR = "startnavigator";                  //cmd name to go back and enter the entry point
        public static string COLL_COLLPROPS = "collprops";                               //props collection
        public static string COLL_EXT_FILE = "ext-file";                                 //file collection
        public static string COLL_EXT_EXECUTE = "ext-execute";                           //Plugin extensions collections
        /// <summary>
        /// 'coll' is a prefix of 'collprops' (COLL_COLLPROPS). A StartsWith test for 'coll' would
        /// match both, while an equality test keeps them apart.
        /// </summary>
        public static string COLL_COLL = "coll";                                         //normal collection
        public static string COLL_PROP = "prop";                                         //property collection (for editing)
        public static string COLL_FILE = "file";                                         //file collection
        public static string COLL_BUTTON = "button";                                     //button collection
        public static string COLL_LOGIN_COLL = "login-coll";                             //login collection used to identify application user
        public static string CONN_CONN = "conn";                                         //connection node inside <connections> of the dbms file
        public static string COLL_LOGOF_COLL = "logoff-coll";                            //logoff collection (for clearing authentication token)
        public static string COLL_CELL_BORDER_COLOR = "cell-border-color";               //default grid style colors
        public static string COLL_CELL_BORDER_WIDTH = "cell-border-width";               //default grid style size
        public static string COLL_CELL_HEIGHT = "cell-height";                           //grid row height
        public static string COLL_CELL_WIDTH = "cell-width";                             //grid cell width
        public static string COLL_CELL_SELECTED_FORECOLOR = "cell-selected-forecolor";   //grid selected row font color
        public static string COLL_CELL_BGCOLOR = "cell-bgcolor";                         //grid cell background color
        public static string COLL_CELL_ODD_COLOR = "cell-odd-color";                     //grid cell background color when row odd
        public static string COLL_CELL_EVEN_COLOR = "cell-even-color";                   //grid cell background color when row even
        public static string COLL_GRID_HEADER_BGCOLOR = "grid-header-color";             //grid header backgrond color
        public static string COLL_GRID_HEADER_FORECOLOR = "grid-header-forecolor";       //grid header font color
        public static string COLL_GRID_TOOLBAR_BGCOLOR = "toolbar-bgcolor";              //grid toolbar backgrond color
        public static string COLL_GRID_TOOLBAR_FORECOLOR = "toolbar-forecolor";          //grid toolbar font color
        public static string COLL_CELL_SELECTED_BGCOLOR = "cell-selected-bgcolor";       //grid selected row backgrond color
        public static string COLL_CELL_SELECTED_BORDER_COLOR = "cell-selected-border-color";  //grid selected row border color
        public static string COLL_CELL_SELECTED_BORDER_WIDTH = "cell-selected-border-width";  //grid selected row border width
        public static string COLL_CELL_IMGBK = "cell-imgbk";                             //grid background image
        public static string COLL_TAB_ORIENTATION = "tab-orientation";                   //collection tab orientation (horizontal|vertical)
        public static string COLL_REMOTE_COLL_MONTH = "remote-coll-month";               //remote collection month (when creating a remote collection
                                                                                         //this month will be used together with the plan id to generate the planning name (planid + month)
        public static string COLL_LOADALL = "loadall";                                   //used to indicate that the CollManager must load all collection altogether
                                                                                         //use it with care, possible performance issue  
        public static string COLL_MANUALLOAD = "manual-load";                            //indicate that the grid must be offline loaded. Must call grid function 'refreshpage' to actually
                                                                                         //trigger the loading
        public static string COLL_EDITINLINE_ROWS = "editinline-rows";                   //collection rows for editinline form (when usecelledition mode is active)
        public static string COLL_RESOLUTION_WIDTH = "resolution-width";                 //collection resolution width (default 800)
        public static string COLL_RESOLUTION_HEIGHT = "resolution-height";               //collection resolution height (default 600)
        public static string COLL_LOAD_IMGBK = "load-imgbk";                             //flag defining that collection image background must be load with application 
        public static string COLL_LOAD_WAIT = "load-wait";                               //flag defining that will be a waiting screen while downloading a collection
        public static string COLL_SHOW_TOOLBAR = "show-toolbar";                         //flag defining that the collection will show his toolbar with l/r/d buttons
        public static string COLL_EDITMASK = "editmask";                                 //Mask to define what collection dropdowns must be attached
        public static string COLL_MASK = "mask";                                         //Mask collection name
        public static string COLL_MODE = "mode";

        /// <summary>
        /// Same text as COLL_NODE_SELECTEDITEM, so both names match one key. AUTO_SELECTED_ITEM is
        /// a different key, 'auto-selecteditem'. Changing only one of the two 'selecteditem' values
        /// would split a key that both names match today.
        /// </summary>
        public static string SELECTED_ITEM = "selecteditem";             //selected item
        public static string ONPROPSELECTED = "onpropselected";          //method that will get called when the property if selected
        public static string REFRESH_INDEX = "refresh-index";            //flag to force the refresh of the index value even if the index is the same
        public static string BEFORE_EDIT = "before-edit";                //cmd line that will be called before setting property in edit mode
        public static string ONCHANGE = "onchange";                      //cmd line called when value changed
        public static string AFTER_EDIT = "after-edit";                  //cmd line that will be called after setting property in edit mode

        public static string SHOW_SELECTED_ITEM = "show-selected-item";  //to force the grid to make the visility of the selected item independent 
                                                                         //of the binded property visibility 

        public static string ENSUREVISIBLE_SELECTED_ITEM = "ensure-visible-selected-item"; //to force the grid to be scrolled to the visible state of the selectedItem
        public static string SELECTED_ITEM_START_INDEX = "selected-item-start-index";      //to tell the grid the index to start search the selectedItem in the 
                                                                                           //collection

        public static string COLL_SCREEN_ORIENTATION = "screen-orientation"; //orientation that this collection must be executed (values portrait|landscape|sensor)
        /// <summary>
        /// Values for COLL_SCREEN_ORIENTATION. They differ from DEVICE_ORIENTATION_VERTICAL and
        /// DEVICE_ORIENTATION_HORIZONTAL ('vertical', 'horizontal'), so the two sets cannot be used
        /// in place of each other.
        /// </summary>
        public static string COLL_ORIENTATION_PORTRAIT = "portrait";         //screen orientation values
        public static string COLL_ORIENTATION_LANDSCAPE = "landscape";       //screen orientation values
        public static string COLL_ORIENTATION_SENSOR = "sensor";             //screen orientation values
        public static string COLL_REMOTE_MAPCOLL = "remote-mapcoll";         //remote mapcoll, used to import remote collection into device
        public static string COLL_GROUP_SWIPE = "group-swipe";               //defines that groups should chage only when swiping
        public static string COLL_FIXED_GROUP = "fixed-group";               //defines which is the fixed group collection
        public static string COLL_NOTAB = "notab";                           //defines that the tab will not be visible
        public static string COLL_SHOW_BACK_BUTTON = "show-back-button";     //defines that will be prompted to the back button when hitting Home button
        public static string COLL_IMG_SHIFT_PROPS = "img-shift-props";          

        //properties name definition
        public static string PROP_ATTR_BUTTONOPTION = "button-option";      //val of button to generate the onstart macro (back|start)
        public static string PROP_ATTR_NAME = "name";                       //name of the property
        public static string PROP_ATTR_CHART_CATEGORY_COLOR = "chart-category-color"; //flag indication chart category color
        public static string PROP_ATTR_VISIBLE = "visible";                 //flag indication property default visibility
        public static string PROP_ATTR_FLDNAME = "fldname";                 //Fldname that must be used to bind proverty values
        public static string PROP_ATTR_OPER = "oper";                       //Operation that must be used to bind proverty values
        public static string PROP_ATTR_VALUE = "value";                     //Value to be matched (in the same col of 
                                                                            //fldname) to indicate the selected item
        public static string PROP_ATTR_BACKSTYLE = "backstyle";             //This attr is similar to the style 'stretch'
        public static string PROP_ATTR_WIDTH = "width";                     //Defines the width of the grid cell (in pixels
        public static string PROP_ATTR_TYPE = "type";                       //Type of property (isn not used to content property because it is defined inside the 
                                                                            //filename: 'T' for Text and 'IMG' for Image, etc..
        public static string PROP_ATTR_READONLY = "readonly";               //Flag set or reset to indicate that the property is readonly
        public static string PROP_ATTR_EDIT_IN_PLACE = "edit-in-place";     //Flag set or reset to indicate that the property is editable in place
        public static string PROP_ATTR_STROKE_COLOR = "stroke-color";       //Defines the color to be shown when property is in selected state	
        public static string PROP_ATTR_STROKE_WIDTH = "stroke-width";       //Defines the width of the stroke tag (in pixels
        public static string PROP_ATTR_NEWLINE = "newline";                 //Defines that property is on the beginning of a new row of controls
        public static string PROP_ATTR_LINES = "lines";                     //Defines how many lines the property will contain (default is 1 for single line and set 
                                                                            //automatically to 10 when property is multiline
        public static string PROP_ATTR_FIXED_LINES = "fixed-lines";         //Defines that a multiline property 'lines' value should not be changed when the text exceed one line 
                                                                            //(default is to expand until 10 lines)
        public static string PROP_ATTR_FIELDSIZE = "fieldsize";             //default field text size
        public static string PROP_ATTR_SIZE = "size";                       //default label text size
        public static string PROP_ATTR_TITLE = "title";                     //Defines the property title in the header grid
        public static string PROP_ATTR_ALLOW_INPUT_FILTER = "allow-input-filter"; //Defines input mode for text property only accept valid values
        public static string PROP_ATTR_LABELWIDTH = "labelwidth";           //Defines label width (default is 12)
        public static string PROP_ATTR_GROUP = "group";                     //Tells to which group this property belongs to
        public static string PROP_ATTR_ID = "id";                           //To identify which element group belongs to
        public static string PROP_ATTR_SUBGROUP = "subgroup";               //Tells to which subgroup this property belongs to
        public static string PROP_ATTR_DROPCOLL = "dropcoll";               //Defines the dropdown collection associated with this property
        public static string PROP_ATTR_LINKEDTO = "linkedto";               //Defines the property name that this property depends on
        public static string PROP_ATTR_LINKEDFIELD = "linkedfield";         //Defines the field inside LinkedProperty status attr
                                                                            //that must be used as filter for dropdown combo
        public static string PROP_ATTR_MAPCOL = "mapcol";                   //Defines the mapcollection name
        public static string PROP_ATTR_MAPFLD = "mapfld";                   //Defines the mapcollection field
        public static string PROP_ATTR_FILTER = "filter";                   //Defines the collection filter list
        public static string PROP_ATTR_SORT = "sort";                       //Attribute to define the sort action when this collection is the source of a remote collection
        public static string PROP_ATTR_MAPCOLVALUES = "mapcol-values";      //Defines if the mapcol values must be shown (default is false)
        public static string PROP_ATTR_LINKFILTER = "linkfilter";           //Defines the field inside DropDown col that must be
                                                                            //used as filter for dropdown combo
        public static string PROP_ATTR_CONTENTNAME = "contents";            //Defines the content collection name of the property
        public static string PROP_ATTR_FORCEONCHANGE = "forceonchange";     //Attribute to define if the onchange event will be triggered by code (not only by user interface)
        public static string PROP_ATTR_CONTENTSRC = "src";                  //Defines if the datagrid should load the content from a file
                                                                            //external to collection manager collections 
                                                                            //(e.g a pdf file)
        public static string PROP_ATTR_INDEX = "index";                     //Defines the property index that should get the focus    
        public static string PROP_ATTR_REFRESH = "refresh";                 //Defines if the collections should be reloaded for every property 
        public static string PROP_ATTR_REFRESH_OWNER = "refresh-owner";     //Refresh owner name to be used with function SetAttribute when setting into page mode
                                                                            //governed by contextual search (overwrite behavior of 
                                                                            // searching forms only in the target user collection)
        public static string PROP_ATTR_REFRESH_PROP = "refresh-prop";       //Refresh owner property to be used with function SetAttribute when setting into page mode

        //Node tag attributes
        public static string NODE_ATTR_SHOW_WAIT_DIALOG = "show-wait-dialog";//Force app wait dialog even in web browser
        public static string NODE_ATTR_REFRESH = "refresh";                  //older flag: refresh the page after the action
        public static string NODE_ATTR_REFRESH_PROPS = "refresh-props";      //app variables copied to the page before its refresh

        public static string PROP_ATTR_LABEL_LEFT = "label-left";           //Defines the left position of the property label text inside the label control
        public static string PROP_ATTR_LABEL_TOP = "label-top";             //Defines the top position of the property label text inside the label control

        /// <summary>
        /// Same text as COLL_PROP.
        /// </summary>
        public static string PROP_NAME = "prop";
        /// <summary>
        /// Type codes are short uppercase texts. Under a case-sensitive comparison, 'img' or 't'
        /// would not match.
        /// </summary>
        public static string PROP_TYPE_IMAGEN = "IMG";  //IMAGEN type property - loads picture control
        public static string PROP_TYPE_PHOTO = "PH";    //PHOTO type property - activate camera
        public static string PROP_TYPE_TEXT = "T";      //TEXT type property - activate textbox

        public static string PROP_ATTR_PATH = "path";           //Defines path to be used to parent master
        public static string PROP_ATTR_DISABLEVISIBLE = "disablevisible"; //Flag set or reset to indicate visibility depends upon access
        public static string PROP_ATTR_DISABLEEDIT = "disableedit";     //Flag set or reset to indicate that the property is readonly depending on access
        public static string PROP_ATTR_CONTENT_ALLOW_VIEW = "allow-view";  //Flag to indicate that the content property should show button for viewing 
                                                                           //the content of the property (default is false)
        public static string PROP_ATTR_LOCKED = "locked";                  //Flag set or reset to indicate that the property should start locked
        public static string PROP_ATTR_LOCKING = "locking";                //Flag set or reset to indicate that the property should be locked when leaving a record
        public static string PROP_ATTR_ZORDER = "zorder";              //Defines property z order    
        /// <summary>
        /// Same text as ONCHANGE, so both names refer to one 'onchange' attribute and must change
        /// together.
        /// </summary>
        public static string PROP_ATTR_ONCHANGE = "onchange";          //Command that must be executed when the property changes value
        public static string PROP_ATTR_ONFOCUS = "onfocus";            //Command that must be executed when the control associated with property received 
                                                                       //focus (clicked into)
        public static string PROP_ATTR_ONLOSTFOCUS = "onlostfocus";    //Command that must be executed when the control associated with property lost
                                                                       //focus (when user is leaving)
        public static string PROP_ATTR_CELL_FORECOLOR = "cell-forecolor"; //Property value for the cell forecolor as the grid doesn´t provide an unique way to set it
        public static string PROP_ATTR_TAB_FORECOLOR = "tab-forecolor";   //Attribute color for the tab bar fore color when this property is selected (edit)
        public static string PROP_ATTR_TAB_BGCOLOR = "tab-bgcolor";       //Attribute color for the tab bar background color when this property is selected (edit)

        public static string PROP_ATTR_TAB_FORECOLOR_DISABLED = "tab-forecolor-disabled"; //Attribute color for the tab bar fore color when this property is disabled (edit)
        public static string PROP_ATTR_TAB_BGCOLOR_DISABLED = "tab-bgcolor-disabled";     //Attribute color for the tab bar background color when this property is disabled (edit)

        public static string PROP_ATTR_FORECOLOR_DISABLED = "forecolor-disabled";   //Attribute color for the label forecolor when the property is disabled (edit)
        public static string PROP_ATTR_BGCOLOR_DISABLED = "bgcolor-disabled";       //Attribute color for the control background color when this property is disabled (edit)

        public static string PROP_ATTR_POSTONCHANGE = "postonchange";  //Internal attribute used to control if the onchange event trigger when property changed
        public static string PROP_ATTR_METHOD = "method";              //Attribute function to be used when the application called from IE

        //property default values
        public static string PROP_ATTR_TOP = "top";                    //Top coordinate of the property in the ContentFrame grid
        public static string PROP_ATTR_LEFT = "left";                  //Left coordinate of the property in the ContentFrame grid
        public static string PROP_ATTR_BOTTOM = "bottom";              //Bottom coordinate of the property in the ContentFrame grid
        public static string PROP_ATTR_RIGHT = "right";                //Right coordinate of the property in the ContentFrame grid
        public static string PROP_ATTR_HEIGHT = "height";              //Height of the controls (label and field)
        public static string PROP_ATTR_ATTALLOW = "attach-allowed";    //Attribute to indicate if the Attachment button should be shown or not
        public static string PROP_ATTR_VIEWMODE = "viewmode";          //This attribute indicate that the content should not be used to bind data, only to show UML images
        public static string PROP_ATTR_SHOWINLINE = "showinline";      //Specify that the type should be drawed and managed inside the grid, not in a separated control
        public static string PROP_ATTR_SHOWINLINE_KEYBOARD = "showinline-keyboard"; //Force that a normal control that is inside a grid data cell have the focus and the keyboard show
        public static string PROP_ATTR_EDITINROW = "edit-inrow";                    //Data form is showed inside the correspondent row with the mask of the actual edit form
        public static string PROP_ATTR_FIXEDTEXT = "fixed-text";
        public static string PROP_ATTR_AUTO_SOFTINPUT = "show-softinput";
        public static string PROP_ATTR_LABELBOX = "labelbox";
        public static string PROP_ATTR_LABEL_ALIGN = "label-align";      //defines label alignment
        public static string PROP_ATTR_TEXT_ALIGN = "text-align";      //defines text alignment
        public static string PROP_ATTR_ALIGN = "align";            //defines control alignment
        public static string PROP_ATTR_TOOLTIP = "tooltip";        //tooltip to be shown over control (edit)
        public static string PROP_ATTR_TOOLTIP_FORECOLOR = "tooltip-forecolor";  //tooltip forecolor to be shown over control (edit)
        public static string PROP_ATTR_PARENT_ALIGN = "parent-align";    //defines parent alignment position
        public static string PROP_ATTR_FRAMEBOX = "framebox";      //framebox colors (left/top/bottom/right)
        public static string PROP_ATTR_FORECOLOR = "forecolor";    //label forecolor
        public static string PROP_ATTR_BGCOLOR = "bgcolor";        //label bgcolor
        public static string PROP_ATTR_FONTSIZE = "fontsize";      //label fontsize
        public static string PROP_ATTR_FONTBOLD = "fontbold";      //label font bold
        public static string PROP_ATTR_FONTUNDER = "fontunderline"; //label font underline; 
        public static string PROP_ATTR_FONTITALIC = "fontitalic";  //label font italic
        public static string PROP_ATTR_FONTNAME = "fontname";      //label font name
        public static string PROP_ATTR_BMARGIN = "bmargin";        //label margin (bottom)
        public static string PROP_ATTR_RMARGIN = "rmargin";        //margin (right)
        public static string PROP_ATTR_TMARGIN = "tmargin";        //margin (Top)
        public static string PROP_ATTR_LMARGIN = "lmargin";        //margin (Left)
        public static string PROP_ATTR_BMARGIN_INSIDE = "bpadding";//Internal padding control (bottom)
        public static string PROP_ATTR_RMARGIN_INSIDE = "rpadding";//Internal padding control (right)
        public static string PROP_ATTR_TMARGIN_INSIDE = "tpadding";//Internal padding control (top)
        public static string PROP_ATTR_LMARGIN_INSIDE = "lpadding";//Internal padding control (left)
        public static string PROP_ATTR_IMAGENBK = "imgbk";
        public static string PROP_ATTR_IMAGESPINNER = "img-spinner";//Image used in the spinner box
        public static string PROP_ATTR_IMAGEDISABLED = "img-disabled"; 
        public static string PROP_ATTR_BKIMAGEN = "bkimagen";      //Collimn name of the image bkg (the value is defined on the coll.props.ini)
        public static string PROP_ATTR_IMG = "img";                //image path (or a img with sel at the same time)
        public static string PROP_ATTR_IMG_SEL = "img-sel";        //Unchecked image
        /// <summary>
        /// 'imgsel' differs from PROP_ATTR_IMG_SEL ('img-sel') only by the hyphen. They are
        /// separate attributes.
        /// </summary>
        public static string PROP_ATTR_IMGSEL = "imgsel";          //image path for SEL (or a img with two images separated by ',')
        public static string PROP_ATTR_DEFAULT_TEXT = "default-text";
        /// <summary>
        /// There are three distinct keys for text font size: 'textfont-size', 'textfontsize' and
        /// 'text-font-size'. A setting matches only the exact spelling that is looked up, so
        /// merging or renaming them changes which settings are recognised.
        /// </summary>
        public static string PROP_ATTR_TEXT_FONTSIZE = "textfont-size";        //text fontsize
        public static string PROP_ATTR_TEXTFONTSIZE = "textfontsize";        //text fontsize
        public static string PROP_ATTR_TEXT_FONT_SIZE = "text-font-size";        //text fontsize
        public static string PROP_ATTR_TEXT_FONT_ITALIC = "textfont-italic";    //text font italic
        public static string PROP_ATTR_TEXT_FONT_UNDERLINE = "textfont-underline"; //text font underline 
        public static string PROP_ATTR_TEXT_FONT_BOLD = "textfont-bold";           //text font bold
        public static string PROP_ATTR_TEXTFONT_NAME = "textfont-name";        //text font name
        public static string PROP_ATTR_TEXT_BGCOLOR_FOCUS = "text-bgcolor-focus";        //text bgcolor when control has the focus
        public static string PROP_ATTR_TEXT_BGCOLOR_DISABLED = "text-bgcolor-disabled";  //text bgcolor when control is disabled
        public static string PROP_ATTR_TEXT_BGCOLOR = "text-bgcolor";          //text bgcolor
        public static string PROP_ATTR_TEXT_FORECOLOR_FOCUS = "text-forecolor-focus";        //text forecolor when control has the focus
        public static string PROP_ATTR_TEXT_FORECOLOR_DISABLED = "text-forecolor-disabled";  //text forecolor when control disabled
        public static string PROP_ATTR_TEXT_FORECOLOR = "text-forecolor";      //text forecolor
        public static string PROP_ATTR_TEXT_BORDER_COLOR = "text-border-color";//text border color
        public static string PROP_ATTR_TEXT_BORDER_BOTTOM = "text-border-bottom";//text border bottom
        public static string PROP_ATTR_TEXT_BORDER_RIGHT = "text-border-right";//text border right
        public static string PROP_ATTR_TEXT_BORDER_TOP = "text-border-top";//text border top
        public static string PROP_ATTR_TEXT_BORDER_LEFT = "text-border-left";//text border left
        public static string PROP_ATTR_TEXT_BORDER = "text-border";            //text border color, width
        public static string PROP_ATTR_BORDER_BOTTOM = "border-bottom";//border bottom
        public static string PROP_ATTR_BORDER_RIGHT = "border-right";//border right
        public static string PROP_ATTR_BORDER_TOP = "border-top";//border top
        public static string PROP_ATTR_BORDER_LEFT = "border-left";//border left
        public static string PROP_ATTR_BORDER = "border";            //border color, width
        public static string PROP_ATTR_BORDER_COLOR = "border-color"; //border color
        public static string PROP_ATTR_BORDER_WIDTH = "border-width"; //border width
        public static string PROP_ATTR_GRID_HEADER = "grid-header"; //show grid header
        /// <summary>
        /// 'labelfontsize' and PROP_ATTR_FONTSIZE ('fontsize') are different keys, although both
        /// are described as the label font size.
        /// </summary>
        public static string PROP_ATTR_LABELFONTSIZE = "labelfontsize";        //label fontsize
        public static string PROP_ATTR_LABELSHADOW = "labelshadow";            //label shadow effect; 
        public static string PROP_ATTR_LABELFONT_ITALIC = "labelfont-italic";  //label font italic
        public static string PROP_ATTR_LABELFONT_UNDERLINE = "labelfont-underline";//label font underline
        public static string PROP_ATTR_LABELFONT_BOLD = "labelfont-bold";      //label font bold
        public static string PROP_ATTR_LABELFONT_NAME = "labelfont-name";      //label font name
        public static string PROP_ATTR_LABEL_BGCOLOR = "label-bgcolor";        //label background color
        public static string PROP_ATTR_TEXT_FIELDSIZE = "text-fieldsize";      //field size
        public static string PROP_ATTR_FRAME = "frame";            //generic attribute for frame property
        public static string PROP_ATTR_AUTOSCROLL = "autoscroll";  //Auto scroll implementation parameter for DalvidexFrameInteraction
        public static string PROP_ATTR_ICON = "icon";              //Icon path
        public static string PROP_ATTR_CAPTION = "caption";        //Caption text
        public static string PROP_ATTR_ICON_ORIENTATION = "icon-orientation"; 
        public static string PROP_ATTR_FIXEDBOTTOM = "fixedbottom";    //used to make a control or group of controls fixed at the right bottom corner 
                                                                       //of the screen
        public static string PROP_ATTR_LABEL_WRAP = "label-wrap";      //used to define if the property label text should be wrapped to next line when necessary
        public static string PROP_ATTR_WIDTH_TO_TEXT = "width-to-text";//used to define if the width of the current cell must be changed according to the length of the text value
        public static string PROP_ATTR_APPLY_CSS = "apply-css";
        public static string PLATFORM_NAME = "platform";                //system attribute platform name
        //Specific property definitions
        public static string PROP_ATTR_MASK = "mask";
        public static string PROP_ATTR_FLOATING = "floating";
        public static string PROP_ATTR_SCROLL = "scroll";
        public static string PROP_ATTR_BARCODE = "barcode";
        /// <summary>
        /// Same text as PROP_ATTR_EDITINROW, so either name reads the same 'edit-inrow' attribute.
        /// </summary>
        public static string PROP_ATTR_EDIT_INROW = "edit-inrow";

        //Generic propeties based on 2D positioning values
        public static string PROP_ATTR_XCOORD = "xcoord";          //Property for x coordinate
        public static string PROP_ATTR_YCOORD = "ycoord";          //Property for y coordinate (value <= 0)
        public static string PROP_ATTR_CIRCLE_RADIUS = "circle-radius";
        public static string PROP_ATTR_ICON_MARK = "icon-mark";
        public static string PROP_ATTR_TOUCHCOLOR = "touchcolor";  //color used to mark where the user has touched
        public static string PROP_ATTR_ICON_TOUCH = "icon-touch";  //icon used to mark where the user has touched

        public static string PROP_ATTR_WEEKDAYS_BGCOLOR = "weekdays-bgcolor";
        public static string PROP_ATTR_WEEKDAYS_FORECOLOR = "weekdays-forecolor";
        public static string PROP_ATTR_WEEKDAYS_FONTSIZE = "weekdays-fontsize";
        public static string PROP_ATTR_WEEKDAYS_LONGNAME = "weekdays-longname";
        public static string PROP_ATTR_WEEKDAYS_ALIGN = "weekdays-align";

        public static string PROP_ATTR_CALENDAR_VIEWMODE = "calendar-viewmode";

        public static string PROP_ATTR_IMG_WIDTH = "img-width";
        public static string PROP_ATTR_IMG_HEIGHT = "img-height";
        public static string PROP_ATTR_IMG_CHECKED = "img-checked";
        public static string PROP_ATTR_IMG_UNCHECKED = "img-unchecked";
        public static string PROP_ATTR_IMG_CHECKED_DISABLED = "img-checked-disabled";
        public static string PROP_ATTR_IMG_UNCHECKED_DISABLED = "img-unchecked-disabled";

        //==============================================
        //Attributes that are used on the controls that uses layout
        //==============================================
        //General attribute to define the layout to be used on controls that uses multiple lines
        public static string ATTR_GRID_LAYOUT = "grid-layout";
        //Values used for ATTR_GRID_LAYOUT
        public static string GRID_LAYOUT_HORIZONTAL = "horizontal";

        //Animation attritubes
        public static string PROP_ATTR_ANIMATION_IN = "animation-in";
        public static string PROP_ATTR_ANIMATION_OUT = "animation-out";
        public static string PROP_ATTR_ANIMATIONIN_DELAY = "animation-in-delay";
        public static string PROP_ATTR_ANIMATIONOUT_DELAY = "animation-out-delay";
        public static int DEFAULT_ANIMATION_DURATION = 600;

        public static string PROP_ATTR_DRAG_AREA = "drag-area";
        public static string PROP_ATTR_DRAG_ENABLED = "drag-enable";
        public static string PROP_ATTR_DROP_TARGET = "drop-target";

        public static string PROP_ATTR_IGNORE_TOUCH_TRANSPARENT = "ignore-touch-on-transparent-area";
        public static string PROP_ATTR_BLEND_BGCOLOR = "blend-bgcolor-with-image";

        public static string PROP_ATTR_CLASSID = "classid";
        public static string PROP_ATTR_CLASS = "class";                     //class that implements the collection's page (logon UI)

        public static string PROP_ATTR_DAY_INDEX = "day-index";
        public static string PROP_ATTR_YEAR_VIEWMODE = "year-viewmode";
        public static string PROP_ATTR_MONTH_VIEWMODE = "month-viewmode";

        public static string PROP_ATTR_CONTEXTUAL_SEARCH = "contextual-search";
        public static string PROP_ATTR_CONTEXTUAL_TARGET = "contextual-target";
        public static string PROP_ATTR_CONTEXTUAL_FILTER = "contextual-filter";

        //Spell Check attribute
        public static String PROP_ATTR_SPELL_CHECK = "spell-checking"; //Property to activate spell checking in a certain property

        //==============================================
        //Attributes that are used on group control (DalviDexGroup)
        //===============================================
        public static string GROUP_ATTR_FIXED = "fixed";
        public static string GROUP_ATTR_ORIENTATION = "orientation"; //Group orientation, horizontal or vertical
        /// <summary>
        /// Shares 'orientation' with GROUP_ATTR_ORIENTATION, and FRAME_ATTR_SCROLL shares 'scroll'
        /// with PROP_ATTR_SCROLL. Each pair names a single attribute, so the two values in a pair
        /// must stay equal.
        /// </summary>
        public static string FRAME_ATTR_ORIENTATION = "orientation";
        public static string FRAME_ATTR_SCROLL = "scroll";
        public static string GROUP_ATTR_DRAWERORIENTATION = "drawer-orientation";

        public static string CONTENT_ATTR_MACROS = "macros";

        //==============================================
        //ContentPage Events and attributes
        //==============================================
        public static string EVENT_ONDATESELECTED = "ondateselected";
        public static string EVENT_ONPAGESELECTED = "onpageselected";

        //SlideView
        public static string SLIDEVIEW_AUTOSLIDE_DELAY = "autoslide-delay"; //Set slide view with autoslide enabled
        public static string SLIDEVIEW_SLIDE_CIRCULAR = "slide-circular"; 

        //App Node attribute definition
        public static string APPNODE_ATTR_RESOLUTION_WIDTH = "resolution-width";   //resolution width - represent the xml files used inside of 
                                                                                   //dalvidex framework, to be able to correctly convert the XML files 
                                                                                   //into the right screen resolution 
        public static string APPNODE_ATTR_RESOLUTION_HEIGHT = "resolution-height"; //resolution height - represent the xml files used inside of 
                                                                                   //dalvidex framework, to be able to correctly convert the XML files 
                                                                                   //into the right screen resolution 
        public static string APPNODE_ATTR_DISPLAY_HEIGHT = "display-height";       //Display height in WEB is based on CSS rows
        public static string APPNODE_ATTR_DISPLAY_WIDTH = "display-width";         //Display width in WEB is based on CSS cols
        
        public static string APPNODE_ATTR_VERSION = "version";                     //Application version
        public static string APPNODE_ATTR_COMPANYCOLOR = "companycolor";           //Application company background color
        /// <summary>
        /// Same text as COLL_LOAD_IMGBK, so the app node and collection nodes use one attribute
        /// name.
        /// </summary>
        public static string APPNODE_ATTR_LOAD_IMGBK = "load-imgbk";               //Load Application background
        public static string APPNODE_ATTR_AUTOLOGON = "autologon";                 //Auto logon the system with defined user (used only by web apps)
        public static string APPNODE_ATTR_ENTRY_POINT = "entry-point";             //Specify the name of the main form 
        /// <summary>
        /// Spelled with an underscore, unlike COLL_SCREEN_ORIENTATION ('screen-orientation'). The
        /// two texts never match the same attribute.
        /// </summary>
        public static string APPNODE_ATTR_SCREEN_ORIENTATION = "screen_orientation";

        //==============================================
        //Tag definitions used to call native forms
        //==============================================
        public static string EDIT_FRAME_TAG_PREFIX = "##FRAME##";        //Tag to be used inside CONTENT_FRAME tag to declare native form
        public static string EDIT_CUSTOMFRAME_TAG_PREFIX = "##CUSTOMFRAME##";  //Tag to be used inside CONTENT_FRAME tag to declare native form

        //==============================================
        //Edit item tag prefix used inside the defined edit form
        //==============================================
        public static string EDIT_PROPITEM_TAG_PREFIX = "##ITEM##";
        /// <summary>
        /// '##GROUP##' is not a prefix of '##GROUPPAGER##', because the eighth character is '#' in
        /// one and 'P' in the other. A StartsWith test for either tag therefore does not catch the
        /// other.
        /// </summary>
        public static string GROUP_TAG_PREFIX = "##GROUP##";
        public static string GROUPPAGER_TAG_PREFIX = "##GROUPPAGER##";

        //==============================================
        //MAIN FORM DEFINITION
        //==============================================
        public static string MAINFRAME_TAG = "##MAINFRAME##";         //Tag to be used inside CONTENT_FRAME tag to declare the native form which is the mainframe
        public static string ATTR_ENCODING = "encoding";
        public static string TAG_DATABASE_LOG = "DalvidexDatabase.log";
        public static string TAG_DEBUG_LOG = "DalvidexDebug.log";
        public static string TAG_UI_LOG = "DalvidexUI.log";

        //Path properties
        public static int FILES_PATH = 1;
        public static int RESOURCES_PATH = 2;

        public static String FILES_PATH_NAME = "files";
        /// <summary>
        /// The folder text is 'icons', not the word in the field's name.
        /// </summary>
        public static String RESOURCES_PATH_NAME = "icons";

        //==============================================
        //USERCONTROLEDIT Control masks
        //==============================================
        public static int MASK_EDIT_VISIBLE = 1;
        public static int MASK_LIST_VISIBLE = 2;
        public static int MASK_CONTENT_VISIBLE = 4;
        public static int MASK_DROPDOWN_VISIBLE = 8;


        //Menu bar mask options (normal collection mask)
        public static int MENU_MASK_NULL = 0;      //No menu
        /// <summary>
        /// Menu flags are distinct powers of two. They are combined with OR and tested with AND;
        /// for example ADD|DELETE|SAVE = 1+4+64 = 69. A new flag needs the next free power, 1024,
        /// not a value that can already be formed as a sum of existing flags.
        /// </summary>
        public static int MENU_MASK_ADD = 1;       //Add menu
        public static int MENU_MASK_EDIT = 2;      //Edit menu
        public static int MENU_MASK_DELETE = 4;    //Delete menu
        public static int MENU_MASK_EXIT = 8;      //Exit menu
        public static int MENU_MASK_FILTRAR = 16;   //Filtrar menu
        public static int MENU_MASK_INLINE = 32;   //Inline menu (activate inline edition mode)
        public static int MENU_MASK_SAVE = 64;     //Save menu option
        public static int MENU_MASK_SORT = 128;    //Sort menu option
        public static int MENU_MASK_REFRESH = 256;     //Refresh menu option
        public static int MENU_MASK_VIEW = 512;    //Menu just for inform a detailed view

        /// <summary>
        /// Sum of ADD, EDIT, DELETE, EXIT, FILTRAR and SAVE: 1+2+4+8+16+64 = 95. INLINE (32), SORT
        /// (128), REFRESH (256) and VIEW (512) are left out, so testing any of them against this
        /// value gives 0. Nothing derives this total from the flags, so it must be recomputed by
        /// hand when a menu flag is added or renumbered.
        /// </summary>
        public static int MENU_MASK_HASCOLLMENU = 95;

        /// <summary>
        /// Sum of ADD, DELETE, EXIT and SAVE: 1+4+8+64 = 77. EDIT (2), FILTRAR (16) and INLINE (32)
        /// are not in it, so MENU_MASK_HASEDITMENU &amp; MENU_MASK_EDIT is 0 even though the name
        /// mentions edit. Like the total above, it has to be kept in step with the flags by hand.
        /// </summary>
        public static int MENU_MASK_HASEDITMENU = 77;
        /// <summary>
        /// -1 has every bit set in two's complement, so an AND with any menu flag returns that flag
        /// unchanged. This includes flags above VIEW that are added later.
        /// </summary>
        public static int MENU_MASK_FULLMASK = -1;

        //========================================================
        //Default Colors
        //========================================================
        public static String COLOR_BLACK_NOTRANSPARENT = "#FF000000";          //Black without Transparentcy
        public static String COLOR_WHITE_NOTRANSPARENT = "#FFFFFFFF";          //White without Transparentcy
        public static String COLOR_BLUE = "#FF0000FF";                         //blue fully non transparent
        public static String COLOR_TRANSPARENT = "#00000000";                  //transparent
        /// <summary>
        /// Six-digit #RRGGBB form with no alpha pair, which XAML reads as opaque. It draws the same
        /// as COLOR_BLACK_NOTRANSPARENT but does not equal it as text.
        /// </summary>
        public static String COLOR_BLACK = "#000000";
        public static String COLOR_WHITE = "#FFFFFF";

        //========================================================
        //Align property
        //========================================================
        public static String ALIGN_CENTER = "center";
        public static String ALIGN_LEFT = "left";
        public static String ALIGN_RIGHT = "right";
        public static string ALIGN_TOP = "top";
        public static string ALIGN_BOTTOM = "bottom";


        //========================================================
        //PROP DEFINITIONS
        //========================================================
        public static int PROP_DEFAULT_FONTSIZE = 12; //default font size
        public static int PROP_DEFAULT_FIELDSIZE = 14;//default field font size
        /// <summary>
        /// Text form of PROP_DEFAULT_FIELDSIZE. Nothing derives one from the other, so both must be
        /// changed together.
        /// </summary>
        public static string PROP_DEFAULT_FIELDSIZE_STRING = "14";//default field font size
        public static int PROP_DEFAULT_LABELWIDTH = 12;//default label width
        /// <summary>
        /// Text form of PROP_DEFAULT_LABELWIDTH, kept equal to it by hand.
        /// </summary>
        public static string PROP_DEFAULT_LABELWIDTH_STRING = "12";

        public static int PROP_DEFAULT_CONTENTLINES = 10;//default content lines
        /// <summary>
        /// Text form of PROP_DEFAULT_CONTENTLINES, kept equal to it by hand. The value 10 also
        /// matches the multiline expansion described for PROP_ATTR_LINES.
        /// </summary>
        public static string PROP_DEFAULT_CONTENTLINES_STRING = "10";


        //========================================================
        //Extra options
        //========================================================
        public static string TRUE_VALUE = "true";
        public static string FALSE_VALUE = "false";
        /// <summary>
        /// A marker compared as text. A setting whose value is literally this text cannot be told
        /// apart from the marker.
        /// </summary>
        public static string DALVIDEX_EMPTY_STRING = "##DALVIDEX_EMPTY_STRING##";

        //========================================================
        //Method parameters
        //========================================================
        public static string ATTR_LANGUAGE = "language";
        public static string LANGUAGE_JAVASCRIPT = "javascript";
        public static string LANGUAGE_JSCRIPT = "jscript";
        public static string LANGUAGE_VBSCRIPT = "vbscript";
        /// <summary>
        /// String equality in .NET is case-sensitive by default, so 'VBScript' does not equal
        /// 'vbscript'. Both spellings are listed so that either one can be matched exactly.
        /// </summary>
        public static string LANGUAGE_VBSCRIPT_CASED = "VBScript";

        public static int DALVIDEX_ERROR_NONE = 0;                                       //no error

        //Extension execution and return value treatment
        public static int ERROR_HANDLING_MODE_EXCEPTION = 1;
        public static int ERROR_HANDLING_MODE_RETURN_VALUE = 2;


        //=================================================
        //Encription and Decription option
        //=================================================
        public static string ENC_EXT = ".sec";
    }
}
