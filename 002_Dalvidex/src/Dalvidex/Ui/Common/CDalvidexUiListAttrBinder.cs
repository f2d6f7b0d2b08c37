/*
 * Binds a list item's attributes to per-field controls and supplies the styling of its cell. The
 * constructor builds field bindings from the layout. For each property, CreateBinding picks a
 * control binder in CreateViewBinding, using either a frame match or the property's type code. It
 * attaches that binder to its containing frame, loads its layout properties and then adds a
 * DisableVisible formula when the layout defines one. The cell properties read collection-level
 * settings from the owner, preferring selected-state values while IsSelected holds, and fall back
 * to company colors or fixed defaults. A color string with one color becomes a solid brush, and
 * one with several becomes a vertical linear gradient.
 */
using System;
using System.Collections.Generic;

using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;

using Dalvidex.DalvidexUtils;
using Dalvidex.Runtime.Core;
using Dalvidex.Ui.Common.Controls;
using Dalvidex.Css;
using Dalvidex.PlatformUtils;

namespace Dalvidex.Ui.Common
{
	/// <summary>
	/// List-specific attribute binder whose resolution and control binders depend on the
	/// application passed to the constructor.
	/// </summary>
	public class CDalvidexUiListAttrBinder : CDalvidexUiAttrBinder
	{
		/// <summary>
		/// Application used for resolution and handed to every control binder; cleared in Dispose.
		/// </summary>
		protected CDalvidexWrtAppBase m_uiapp;

		public CDalvidexUiListAttrBinder(CDalvidexWrtAppBase UiApp, IDalvidexDataHolder Owner, CDalvidexDataLayout Layout, int VisibilityMask)
			: base(Owner, Layout, UiApp, VisibilityMask)
		{
			m_uiapp = UiApp;
			// m_uiapp is assigned before this call so that any binding built here can reach the
			// application.
			CreateFieldBindings(m_layout);
		}

		protected override CDalvidexUiControlBinder CreateBinding(CDalvidexUiAttrBinder Owner, CDalvidexPropData PropData)
		{
			CDalvidexUiControlBinder ControlBinder = CreateViewBinding(m_uiapp, Owner, PropData);
			String propName = PropData.PropName;
			CDalvidexDataLayout dataLayout = null;
			// A name missing from the layout, or a layout entry without DisableVisible, leaves the
			// binder without a visibility formula.
			if (m_layout.TryGetValue(propName, out dataLayout))
			{
				if (dataLayout != null && dataLayout.PropData.DisableVisible != null)
				{
					try
					{
						// The formula is looked up in the owner's Formulas by its source text; any
						// exception is only logged, and the binder is still returned.
						ControlBinder.DisableVisible = Owner.Owner.Formulas[dataLayout.PropData.DisableVisible.SourceText];
					}
					catch (Exception exc)
					{
						LoggerManager.DebugLog(GetType(), "DalvidexUiControlBinder::CreateBinding() failed. LY={0} FORMULA={1}  ({2})", dataLayout.PropData.PropName, dataLayout.PropData.DisableVisible.SourceText, exc.Message);
					}
				}
			}

			return ControlBinder;
		}

		public override double ResolutionWidth
		{
			get
			{
				return m_uiapp.ResolutionWidth;
			}
		}

		public override double ResolutionHeight
		{
			get
			{
				return m_uiapp.ResolutionHeight;
			}
		}

		protected CDalvidexUiControlBinder CreateViewBinding(CDalvidexWrtAppBase UiApp, CDalvidexUiAttrBinder Binder, CDalvidexPropData PropData)
		{
			CDalvidexUiControlBinder retval = null;
			String propName = PropData.PropName;
			IDalvidexDataHolder Owner = Binder.Owner;
			String type = Owner.Owner.PropType(propName);
			String linkedTo = Owner.FieldPropertyValue(propName, Utils.PROP_ATTR_LINKEDTO);
			String linkedField     = Owner.FieldPropertyValue(propName, Utils.PROP_ATTR_LINKEDFIELD);
			bool dateOnlyAndValidFormat = type.StartsWith("T", StringComparison.InvariantCultureIgnoreCase) && Object.Equals("Hh#:#Mm", Owner.FieldPropertyValue(propName, Utils.COLL_MASK));

			String frame = Owner.NodePropertyValue(Utils.PROP_ATTR_FRAME, propName, Utils.PROP_ATTR_NAME);
			String propFrame = null;
			// When the frame node found for this property carries the property's own name, the
			// property is itself a frame, and its container is read from that node's frame
			// attribute.
			if (frame.Equals(propName, StringComparison.InvariantCultureIgnoreCase))
			{
				retval = new CDalvidexFrameControlBinder(PropData, Binder);
				propFrame = Owner.NodePropertyValue(Utils.PROP_ATTR_FRAME, propName, Utils.PROP_ATTR_FRAME);
			}
			else
			{
				// An empty type code is treated as "T", so such fields get an edit binder.
				if (CStringUtils.IsEmptyString(type))
					type = "T";

				// Order matters: "NC" is tested before the general "N" prefix, and an exact "D"
				// reaches the edit binder before the "D" prefix reaches the date binder. For
				// example "NC" gives a checkbox, "N2" and "D" give edit, "DT" gives date, "PH"
				// gives image, "BTN" gives button, and "X" leaves retval null.
				if (type.Equals("NC", StringComparison.InvariantCultureIgnoreCase))
					retval = new CListViewCheckBoxControlBinder(UiApp, PropData, Binder);
				else if (type.StartsWith("N", StringComparison.InvariantCultureIgnoreCase) || (type.StartsWith("T", StringComparison.InvariantCultureIgnoreCase)) || type.Equals("D", StringComparison.InvariantCultureIgnoreCase))
					retval = new CListViewEditControlBinder(UiApp, PropData, Binder);
				else if (type.Equals("PH", StringComparison.InvariantCultureIgnoreCase) || type.Equals("IMG", StringComparison.InvariantCultureIgnoreCase))
					retval = new CListViewImageBinder(UiApp, PropData, Binder);
				else if (type.StartsWith("D", StringComparison.InvariantCultureIgnoreCase))
					retval = new CListViewDateControlBinder(UiApp, PropData, Binder);
				else if (type.StartsWith("B", StringComparison.InvariantCultureIgnoreCase))
					retval = new CListViewButtonBinder(UiApp, PropData, Binder);

				// Ordinary fields name their container frame in their own frame attribute.
				propFrame = Owner.FieldPropertyValue(propName, Utils.PROP_ATTR_FRAME);
			}

			// An unmatched type code returns null with no container or layout loading.
			if (retval != null)
			{
				if (!CStringUtils.IsEmptyString(propFrame))
				{
					// The container is assigned before LoadLayoutProperties runs.
					CDalvidexUiControlBinder code = Binder.GetControlBinder(propFrame);
					retval.Container = code;
				}

				retval.LoadLayoutProperties();
			}

			return retval;
		}

		public override Brush CellBorderColor
		{
			get
			{
				String col = String.Empty;
				// The selected border color is used only while selected; an empty value falls back
				// to the normal border color, then to the company foreground color.
				if (IsSelected)
					col = m_owner.Owner.CollPropertyValue(Utils.COLL_CELL_SELECTED_BORDER_COLOR);

				if (CStringUtils.IsEmptyString(col))
					col = m_owner.Owner.CollPropertyValue(Utils.COLL_CELL_BORDER_COLOR);

				if (CStringUtils.IsEmptyString(col))
					return this.ForegroundCompanyColor;
				else
				{
					// White is only a starting value; both branches replace it. "#FF0000" yields
					// one color and a solid brush, while two colors yield a top-to-bottom gradient
					// from (0.5, 0) to (0.5, 1).
					Brush retval = CDalvidexColorUtils.GetSolidColorBrush(Windows.UI.Colors.White);
					List<Windows.UI.Color> colors = ColorUtils.getColorsFromString(String.Empty, col, false);
					if (colors.Count == 1)
						retval = CDalvidexColorUtils.GetSolidColorBrush(colors[0]);
					else
					{
						LinearGradientBrush brush = new LinearGradientBrush();
						brush.GradientStops = ColorUtils.convertColorsToGradient(colors);
						brush.StartPoint = new Windows.Foundation.Point(0.5, 0.0);
						brush.EndPoint = new Windows.Foundation.Point(0.5, 1.0);
						retval = brush;
					}

					return retval;
				}
			}
		}

		public override Thickness CellBorderThickness
		{
			get
			{
				String thickness = String.Empty;
				if (IsSelected)
					thickness = m_owner.Owner.CollPropertyValue(Utils.COLL_CELL_SELECTED_BORDER_WIDTH);

				if (CStringUtils.IsEmptyString(thickness))
					thickness = m_owner.Owner.CollPropertyValue(Utils.COLL_CELL_BORDER_WIDTH);

				// With no width set, the default is 1.0 on every side. Otherwise every "p" is
				// removed, so "2p" gives a uniform thickness of 2.0.
				if (CStringUtils.IsEmptyString(thickness))
					return new Thickness(1.0);
				else
					return new Thickness(CNumberUtils.SafeToDouble(thickness.Replace("p", "")));
			}
		}

		public override Brush CellBackground
		{
			get
			{
				String img = m_owner.Owner.CollPropertyValue(Utils.COLL_CELL_IMGBK);
				// Without a background image the cell falls back to the color logic in ColorView.
				if (CStringUtils.IsEmptyString(img))
					return ColorView;
				else
				{
                    String str = img;
                    // Relative image paths are resolved through the owner's FileUtils, and
                    // absolute URIs are used as they are.
                    if (!Uri.IsWellFormedUriString(str, UriKind.Absolute))
                        str = m_owner.FileUtils.GetAbsolutePath(str, true);

                    return new ImageBrush { ImageSource = new Windows.UI.Xaml.Media.Imaging.BitmapImage(new Uri(str, UriKind.Absolute)) };
				}
			}
		}
		public override Brush ColorView
		{
			get
			{
				String col = String.Empty;
                if (IsSelected)
                {
                    // El item esta seleccionado, me fijo si puedo seleccionarlo de 
                    // SHOW_SELECTED_ITEM del control, siempre que no sea VACIO. Si el control no lo define
                    // me fijo si esta seleccionado de acuerdo a lo definido en COLL_CELL_SELECTED_BGCOLOR
                    // del control.
                    //
                    String itemSelected = m_owner.Owner.CollPropertyValue(Utils.SHOW_SELECTED_ITEM);
                    if (CStringUtils.IsEmptyString(itemSelected))
                        col = m_owner.Owner.CollPropertyValue(Utils.COLL_CELL_SELECTED_BGCOLOR);
                    else
                    {
                        // When SHOW_SELECTED_ITEM is set but false, the selected background is
                        // skipped and col stays empty.
                        if (CNumberUtils.SafeToBool(itemSelected))
                            col = m_owner.Owner.CollPropertyValue(Utils.COLL_CELL_SELECTED_BGCOLOR);
                    }
                }

				if (CStringUtils.IsEmptyString(col))
                {
                    // Me fijo si el campo Layout tiene el COLORVIEW_FIELD para poder mostral el color del
                    // celda de acuerdo al valor del campo.
                    //
                    String cvfield = m_owner.Owner.ViewLayout.ColorViewField;
                    // With no selected color, the raw value of the layout's ColorViewField, if one
                    // is named, supplies the row color.
                    if (!CStringUtils.IsEmptyString(cvfield))
                        col = m_owner.GetRawStringField(cvfield);
                }
				else
				{
					List<Windows.UI.Color> colors = ColorUtils.getColorsFromString(String.Empty, col, false);
					// A single fully transparent selected color (alpha 0) counts as unset and is
					// replaced by the ColorViewField value.
					if (colors.Count == 1 && colors[0].A == 0)
					{
						col = String.Empty;
						String cvfield = m_owner.Owner.ViewLayout.ColorViewField;
						if (!CStringUtils.IsEmptyString(cvfield))
							col = m_owner.GetRawStringField(cvfield);
					}
				}

				if (CStringUtils.IsEmptyString(col))
				{
					int ac = -1;
					// An integer Key alternates rows: even keys use COLL_CELL_EVEN_COLOR and odd
					// keys use COLL_CELL_ODD_COLOR. Each falls back to COLL_CELL_BGCOLOR, then the
					// company background, then "#FFFFFF". Key 4 goes even; Key -3 gives -3 % 2 =
					// -1, so it goes odd. A non-integer Key leaves col empty.
					if (Int32.TryParse(Key.ToString(), out ac))
					{
						if ((ac % 2) == 0)
						{
							col = m_owner.Owner.CollPropertyValue(Utils.COLL_CELL_EVEN_COLOR);
							if (CStringUtils.IsEmptyString(col))
							{
								col = m_owner.Owner.CollPropertyValue(Utils.COLL_CELL_BGCOLOR);
								if (CStringUtils.IsEmptyString(col))
								{
									if (this.BackgroundCompanyColor != null)
										return this.BackgroundCompanyColor;
									else
										col = "#FFFFFF";
								}
							}
						}
						else
						{
							col = m_owner.Owner.CollPropertyValue(Utils.COLL_CELL_ODD_COLOR);

							if (CStringUtils.IsEmptyString(col))
							{
								col = m_owner.Owner.CollPropertyValue(Utils.COLL_CELL_BGCOLOR);
								if (CStringUtils.IsEmptyString(col))
								{
									if (this.BackgroundCompanyColor != null)
										return this.BackgroundCompanyColor;
									else
										col = "#FFFFFF";
								}
							}
						}
					}

				}

				Brush retval = CDalvidexColorUtils.GetSolidColorBrush(Windows.UI.Colors.White);
				// The same solid-or-gradient conversion as CellBorderColor is applied to the
				// chosen color string.
				List<Windows.UI.Color> cols = ColorUtils.getColorsFromString(String.Empty, col, false);
				if (cols.Count == 1)
					retval = CDalvidexColorUtils.GetSolidColorBrush(cols[0]);
				else
				{
					LinearGradientBrush brush = new LinearGradientBrush();
					brush.GradientStops = ColorUtils.convertColorsToGradient(cols);
					brush.StartPoint = new Windows.Foundation.Point(0.5, 0.0);
					brush.EndPoint = new Windows.Foundation.Point(0.5, 1.0);
					retval = brush;
				}

				return retval;
			}
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			// The application reference is released after base disposal.
			m_uiapp = null;
		}

	}
}
