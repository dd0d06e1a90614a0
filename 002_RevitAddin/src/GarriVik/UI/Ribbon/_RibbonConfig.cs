/*
 * Declares the add-in's ribbon layout as static arrays of definitions, one array per panel,
 * together with the definition classes that turn those entries into Revit ribbon items. Each
 * definition's Create adds itself to a RibbonPanel. Container definitions such as split buttons
 * and stacked items first ask each child for item data through CreateItemData, then pass the
 * created Revit item back to that child's Initialize. Several definitions carry OnCreated
 * callbacks that set the initial state and subscribe to PropertyChanged on the shared render
 * settings view model, so the ribbon follows changes made elsewhere. Most of those handlers do not
 * touch the ribbon directly. They queue a closure with PrepareForNextEvent on RibbonController's
 * update handler and then Raise its external event, so the change runs later in a valid Revit API
 * context.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace GarriVik.UI.Ribbon
{
    /// <summary>
    /// Holds one array of definitions per ribbon panel, built once during static initialization, so
    /// build flags such as EXPERIMENTAL are read only at that point. Entries guarded by a flag
    /// evaluate to null when the flag is false, so an array can contain null slots.
    /// </summary>
    internal static class RibbonConfig
    {
        ////////////////////////////////////////////////////////////////////////////////////
        // These methods are used by the eventhandler, because they must execute in
        // ValidAPIContext. They should be called using PrepareForNextEvent and Raise.
        private static void SetCurrentComboBoxItem(ComboBox comboBox, string targetMemberName)
        {
            // Returns early when the wanted item is already selected, so repeated updates do not
            // reassign the selection. Current can be null before anything is selected, which is
            // why it is checked before reading Name.
            if (comboBox.Current != null && comboBox.Current.Name == targetMemberName)
                return;

            // Linear search by item Name. The first match becomes current. A name with no match
            // leaves the existing selection unchanged, with no error.
            foreach (var member in comboBox.GetItems())
            {
                if (member.Name == targetMemberName)
                {
                    comboBox.Current = member;
                    break;
                }
            }
        }

        private static void SetCurrentRadioBtn(RadioButtonGroup group, string targetButtonName)
        {
            // The null-conditional lets a group with no current button fall through to the search
            // instead of throwing.
            if (group.Current?.Name == targetButtonName) return;

            // Same lookup as the combo box version: the first button whose Name matches is
            // selected, and an unknown name leaves the group as it was.
            foreach (var radioButton in group.GetItems())
            {
                if (radioButton.Name == targetButtonName && radioButton != null)
                {
                    group.Current = radioButton;
                    break;
                }
            }
        }

        /// <summary>
        /// Swaps both the small and the large image of a toggle-style push button to match the
        /// given state. Only the icons change; the command behind the button is not touched.
        /// </summary>
        private static void SetCurrentToggleState(PushButton toggleButton, ToggleState toggleState, string[] iconsSmall, string[] iconsLarge)
        {
            // The state's integer value indexes the icon arrays, and the definitions below list
            // the "on" icon first and the "off" icon second. The toggle definitions here set only
            // IconsLarge, so the small array may be null, and the null-conditional then passes a
            // null path instead of throwing.
            toggleButton.Image = ResourceHelper.LoadBitmapFromResource(iconsSmall?[(int)toggleState]);
            toggleButton.LargeImage = ResourceHelper.LoadBitmapFromResource(iconsLarge?[(int)toggleState]);
        }

        /// <summary>
        /// The first slot depends on IS_NAVVIS_QSTREAM_BUILD. With the flag set, the panel gets a
        /// single insert button; otherwise a split button groups point cloud insert with public URL
        /// insert. The cast gives both branches of the conditional the common type
        /// IRibbonDefinition. The mesh entries are null unless EXPERIMENTAL is set.
        /// </summary>
        public static readonly IRibbonDefinition[] PanelInsert =
        {
            PointStreamApp.IS_NAVVIS_QSTREAM_BUILD ?
            (IRibbonDefinition)new PushButtonDefinition<InsertPointCloudCmd, ProjectOnlyAvailability>
            {
                Name = "ButtonInsertPointCloud",
                Label = "Point Cloud",
                Tooltip = "Insert a new point cloud",
                IconSmall = "icons/insert-point-cloud-link-light-16.png",
                IconLarge = "icons/insert-point-cloud-link-light-32.png",
                Helpfile = "InsertPointCloud",
                LongDescription = "Inserts point cloud data from configured NavVis IVION sources. This tool allows you to easily integrate point clouds into your Revit project from sources that have been configured within Quabevel for Revit's source management settings."
            } :
            new SplitButtonDefinition()
            {
                Name = "SplitButtonInsert",
                Label = "Insert",
                IsSynchronizedWithCurrentItem = false,
                Items = new List<IRibbonItemProvider>
                {
                    new PushButtonDefinition<InsertPointCloudCmd, ProjectOnlyAvailability>
                    {
                        // Uses the same Name as the standalone variant above, so both build
                        // variants expose one item called ButtonInsertPointCloud.
                        Name = "ButtonInsertPointCloud",
                        Label = "Point Cloud",
                        Tooltip = "Insert a new point cloud",
                        IconSmall = "icons/insert-point-cloud-link-light-16.png",
                        IconLarge = "icons/insert-point-cloud-link-light-32.png",
                        Helpfile = "InsertPointCloud",
                        LongDescription = "Inserts point cloud data from a local file system or officially configured and supported sources. This tool allows you to easily integrate point clouds into your Revit project from files stored on your local machine or network drives, as well as from sources that have been configured within Quabevel for Revit's source management settings"
                    },
                    new PushButtonDefinition<InsertUrlCmd, ProjectOnlyAvailability>
                    {
                        Name = "ButtonInsertUrl",
                        Label = "Public URL",
                        Tooltip = "Quick insert from a public URL",
                        IconSmall = "icons/insert-point-cloud-url-light-16.png",
                        IconLarge = "icons/insert-point-cloud-url-light-32.png",
                        Helpfile = "InsertPointCloudUrl",
                        LongDescription = "Inserts point cloud data from a publicly accessible URL by specifying a remote data folder. This tool is designed for self-hosted cloud platforms and third-party services that cannot be set up as a direct source in Quabevel for Revit and do not require authentication."
                    },
                }
            },

            PointStreamApp.EXPERIMENTAL ? new PushButtonDefinition<InsertMeshCmd, ProjectOnlyAvailability>
            {
                Name = "ButtonInsertMesh",
                Label = "Insert Mesh",
                Tooltip = "Insert an OBJ mesh",
                IconLarge = "icons/insert-mesh-light-32.png"
            } : null,
            PointStreamApp.EXPERIMENTAL ? new PushButtonDefinition<TessellateCmd, ProjectOnlyAvailability>
            {
                Name = "ButtonTesselateMesh",
                Label = "Tessellate Mesh",
                Tooltip = "Tessellate & save geometry as a mesh",
                IconLarge = "icons/insert-mesh-light-32.png"
            } : null,
        };

        /// <summary>
        /// Display panel: a radio group for color mode, a stack with the point-size combo box and
        /// the settings button, a visibility toggle, the visibility manager, and then the pano
        /// toggle and the pano split button after a separator.
        /// </summary>
        public static readonly IRibbonDefinition[] PanelDisplay =
        {
            new RadioButtonGroupDefinition
            {
                // The button names inside Items are the keys the OnCreated handler produces when
                // it maps a render mode back to a selection, so renaming a button also requires
                // changing the switch below.
                Name = "radioGroupColor",
                Items = new List<IRibbonItemProvider>
                {
                    new PushButtonDefinition<ToggleColorRgb, ProjectOnlyAvailability>
                    {
                        ToggleBehavior = true,
                        Name = "ButtonColorRgb",
                        Label = "RGB",
                        Tooltip = "RGB color",
                        IconLarge = "icons/color-rgb-light-32.png",
                        Helpfile = "DisplayRgb"
                    },
                    new PushButtonDefinition<ToggleColorNormal, ProjectOnlyAvailability>
                    {
                        ToggleBehavior = true,
                        Name = "ButtonColorNormal",
                        Label = "Normal",
                        Tooltip = "Colorize by normal",
                        IconLarge = "icons/color-normal-light-32.png",
                        Helpfile = "DisplayNormal"
                    },
                    new PushButtonDefinition<ToggleColorXray, ProjectOnlyAvailability>
                    {
                        ToggleBehavior = true,
                        Name = "ButtonColorTomo",
                        Label = "X-ray",
                        Tooltip = "X-ray display",
                        IconLarge = "icons/color-tomo-light-32.png",
                        Helpfile = "DisplayTomo"
                    },
                    new PushButtonDefinition<ToggleColorCloud, ProjectOnlyAvailability>
                    {
                        ToggleBehavior = true,
                        Name = "ButtonColorScan",
                        Label = "Cloud",
                        Tooltip = "Colorize by point cloud",
                        IconLarge = "icons/color-scan-light-32.png",
                        Helpfile = "DisplayCloud"
                    }
                },

                // the entire OnCreated block executes in ValidAPIContext
                // so IExternalEventHandler and PrepareForNextEvent are used 
                OnCreated = (RadioButtonGroup radioGroup) =>
                {
                    // Starts on RGB, the same button the switch below falls back to. This call
                    // runs directly because OnCreated already executes in a valid API context.
                    SetCurrentRadioBtn(radioGroup, "ButtonColorRgb");

                    // when a new input file is opened, we need to update the Revit UI to reflect the reset render settings
                    PointStreamApp.Instance.m_renderSettingsViewModel.PropertyChanged += (sender, args) =>
                    {
                        // These two flags decide which queued updates this notification needs: the
                        // selected button, the group's enabled state, or both.
                        var hasRenderSettingsUpdate = false;
                        var hasAnalysisUpdate = false;

                        // A RenderSettings notification stands for the whole settings object
                        // changing, for example on reset, so both the selection and the enabled
                        // state are refreshed.
                        if (args.PropertyName == "RenderSettings")
                        {
                            hasRenderSettingsUpdate = true;
                            hasAnalysisUpdate = true;
                        }
                        else
                        {
                            // Otherwise each flag follows exactly one property:
                            // HasRenderModeOverride drives the enabled state and RenderMode drives
                            // the selected button. Any other property leaves both flags false, and
                            // the handler does nothing.
                            hasAnalysisUpdate = args.PropertyName == "HasRenderModeOverride";
                            hasRenderSettingsUpdate = args.PropertyName == "RenderMode";
                        }

                        if (hasRenderSettingsUpdate)
                        {
                            string radioName;
                            // Maps the view model's render mode to a button name. Rgb and any mode
                            // not listed here both select ButtonColorRgb.
                            switch (PointStreamApp.Instance.m_renderSettingsViewModel.RenderMode)
                            {
                                case CLI.RenderMode.Rgb:
                                    radioName = "ButtonColorRgb";
                                    break;
                                case CLI.RenderMode.Normal:
                                    radioName = "ButtonColorNormal";
                                    break;
                                case CLI.RenderMode.Xray:
                                    radioName = "ButtonColorTomo";
                                    break;
                                case CLI.RenderMode.Cloud:
                                    radioName = "ButtonColorScan";
                                    break;
                                default:
                                    radioName = "ButtonColorRgb";
                                    break;
                            }

                            // Queues a selection only when it differs from the current button.
                            // radioName is a fresh local for each notification, so the closure
                            // captures this notification's value.
                            if (radioGroup.Current.Name != radioName)
                                RibbonController._ribbonUpdateEventHandler.PrepareForNextEvent(() => SetCurrentRadioBtn(radioGroup, radioName));
                        }

                        if (hasAnalysisUpdate)
                        {
                            // The enabled state is queued whenever the analysis flag is set, with
                            // no comparison against the group's current Enabled value.
                            RibbonController._ribbonUpdateEventHandler.PrepareForNextEvent(() =>
                            {
                                // The group stays enabled while analysis is off, or while the
                                // active color map keeps the original colors. With analysis on and
                                // a color map that replaces colors, the color mode buttons are
                                // disabled. The view model is read when the queued action runs,
                                // not when the notification arrived.
                                radioGroup.Enabled = !PointStreamApp.Instance.m_renderSettingsViewModel.AnalysisOn || PointStreamApp.Instance.m_renderSettingsViewModel.CurrentColorMap.UseOriginalColors;
                            });
                        }

                        // A single Raise runs everything this notification queued. It fires
                        // whenever either flag is set, even when the selection check above queued
                        // nothing.
                        if (hasAnalysisUpdate || hasRenderSettingsUpdate)
                            RibbonController._ribbonUpdateEvent.Raise();
                    };
                }
            },
            new SeparatorDefinition(),
            new StackedItemsDefinition
            {
                Items = new List<IRibbonItemProvider>
                {
                    new ComboBoxDefinition
                    {
                        // The three item names below must match both the CurrentChanged switch and
                        // the names chosen by the reverse mapping in the PropertyChanged handler.
                        Name = "comboBoxPointSize",
                        ItemText = "Select Point Size",
                        Tooltip = "Select an option to adjust point size",
                        LongDescription = "The default point size is optimized for the best visual experience. If you want to recognize fine structures more precisely, select a finer point size",
                        Members = new List<ComboBoxDefinition.Item>
                        {
                            new ComboBoxDefinition.Item { Name = "comboPointSizeDefault", Text = "Automatic (default)" },
                            new ComboBoxDefinition.Item { Name = "comboPointSizeMedium", Text = "Medium" },
                            new ComboBoxDefinition.Item { Name = "comboPointSizeFine", Text = "Fine" },
                        },

                        // the entire OnCreated block executes in ValidAPIContext
                        // so IExternalEventHandler and PrepareForNextEvent are used 
                        OnCreated = (ComboBox comboBox) =>
                        {
                            // Selects the default item directly at creation, before any handler is
                            // attached, so this initial selection is not reported through the
                            // CurrentChanged handler below.
                            SetCurrentComboBoxItem(comboBox, "comboPointSizeDefault");

                            // A user selection drives the view model: each item maps to a fixed
                            // percentage (Default 100, Medium 50, Fine 10), and unknown names fall
                            // back to 100. A null NewValue leaves the percentage unchanged.
                            comboBox.CurrentChanged += (sender, args) =>
                            {
                                if (args.NewValue != null)
                                {
                                    switch(args.NewValue.Name)
                                    {
                                        case "comboPointSizeDefault":
                                            PointStreamApp.Instance.m_renderSettingsViewModel.PointScalePercentage = 100.0f;
                                            break;
                                        case "comboPointSizeMedium":
                                            PointStreamApp.Instance.m_renderSettingsViewModel.PointScalePercentage = 50.0f;
                                            break;
                                        case "comboPointSizeFine":
                                            PointStreamApp.Instance.m_renderSettingsViewModel.PointScalePercentage = 10.0f;
                                            break;
                                        default:
                                            PointStreamApp.Instance.m_renderSettingsViewModel.PointScalePercentage = 100f;
                                            break;

                                    }
                                }
                            };

                            // when a new input file is opened, we need to update the Revit UI to reflect the reset render settings
                            PointStreamApp.Instance.m_renderSettingsViewModel.PropertyChanged += (sender, args) =>
                            {
                                // Runs for both a direct point-size change and a full settings
                                // reset, so a reset brings the combo box back in line with the
                                // restored value.
                                if (args.PropertyName == "PointScalePercentage" || args.PropertyName == "RenderSettings")
                                {
                                    string comboName;
                                    // The value is read once and reused for the bucket choice and
                                    // the tracking call, so both see the same number.
                                    float pointScalePercentage = PointStreamApp.Instance.m_renderSettingsViewModel.PointScalePercentage;

                                    // The reverse mapping uses thresholds rather than exact
                                    // values, so every percentage lands on an item: 10 or less
                                    // selects Fine, 30 selects Medium, and 75 selects Default.
                                    if (pointScalePercentage <= 10.0f)
                                        comboName = "comboPointSizeFine";
                                    else if (pointScalePercentage <= 50f)
                                        comboName = "comboPointSizeMedium";
                                    else
                                        comboName = "comboPointSizeDefault";


                                    // Only a different item queues a selection, raises the event
                                    // and reports the change, so repeated notifications that fall
                                    // in the same bucket do nothing. If the programmatic selection
                                    // raises CurrentChanged, the percentage is snapped to that
                                    // item's fixed value (30 becomes 50), and the follow-up
                                    // notification finds Medium already current and stops there.
                                    if (comboName != comboBox.Current.Name)
                                    {
                                        RibbonController._ribbonUpdateEventHandler.PrepareForNextEvent(() => SetCurrentComboBoxItem(comboBox, comboName));
                                        RibbonController._ribbonUpdateEvent.Raise();

                                        // Reports the view model's percentage as it was read
                                        // above, not the item's fixed value. The second argument
                                        // is always true on this path.
                                        TrackedEventsRevit.PointSizeChanged(pointScalePercentage, true);
                                    }
                                }
                            };
                        }
                    },
                    new PushButtonDefinition<RenderSettingsCmd, ProjectOnlyAvailability>
                    {
                        Name = "ButtonViewSettings",
                        Label = "Settings",
                        Tooltip = "Advanced point cloud display settings",
                        IconLarge = "icons/render-settings-light-32.png",
                        IconSmall = "icons/render-settings-light-16.png",
                        Helpfile = "DisplaySettings"
                    }
                }
            },
            new ToggleButtonDefinition<ToggleVisibilityCmd, ProjectOnlyAvailability>
            {
                Name = "ButtonToggleVisibility",
                Label = "On/Off",
                Tooltip = "Toggle point cloud visibility",
                IconsLarge = new string[2]
                {
                    "icons/toggle-visibility-on-light-32.png",
                    "icons/toggle-visibility-off-light-32.png"
                },
                Helpfile = "OnOff",

                OnCreated = (PushButton toggleButton, string[] iconsSmall, string[] iconsLarge) =>                
                {
                    // Hidden maps to the Off icons and visible maps to On. The initial icons
                    // follow the current view model rather than a fixed default.
                    SetCurrentToggleState(toggleButton, PointStreamApp.Instance.m_renderSettingsViewModel.Hidden ? ToggleState.Off : ToggleState.On, iconsSmall, iconsLarge);

                    // when a new input file is opened, we need to update the Revit UI to reflect the reset render settings
                    PointStreamApp.Instance.m_renderSettingsViewModel.PropertyChanged += (sender, args) =>
                    {
                        // Both a direct visibility change and a full settings reset refresh the
                        // icons.
                        if (args.PropertyName == "Hidden" || args.PropertyName == "RenderSettings")
                        {
                            // The queued closure reads Hidden when it runs, so it shows the latest
                            // value even if several notifications arrive before the event fires.
                            RibbonController._ribbonUpdateEventHandler.PrepareForNextEvent(() => SetCurrentToggleState(toggleButton, PointStreamApp.Instance.m_renderSettingsViewModel.Hidden ? ToggleState.Off : ToggleState.On, iconsSmall, iconsLarge));
                            RibbonController._ribbonUpdateEvent.Raise();
                        }
                    };
                }
            },
            new PushButtonDefinition<VisibilityManagerCmd, PointcloudVisibleAvailability>
            {
                Name = "ButtonVisibilityManager",
                Label = "Visibility",
                Tooltip = "Manage visibility of individual point clouds",
                IconLarge = "icons/visibility-manager-light-32.png",
                Helpfile = "VisManager"
            },
            new SeparatorDefinition(),
            new ToggleButtonDefinition<TogglePanosCmd, ProjectOnlyAvailability>
            {
                Name = "ButtonTogglePanos",
                Label = "On/Off",
                Tooltip = "Toggle the visibility of panoramic image symbols in the current view.",
                LongDescription = "Creates or updates a view filter that controls the visibility of panoramic image symbols. Use this to hide the symbols for printing or when they obstruct the view. Advanced users can customize their appearance via Revit's visibility/graphics overrides.",
                IconsLarge = new string[2]
                {
                    "icons/panos-on-light-32.png",
                    "icons/panos-off-light-32.png"
                },
                Helpfile = "TogglePanos",

                OnCreated = (PushButton toggleButton, string[] iconsSmall, string[] iconsLarge) =>                
                {
                    // PanosHidden maps to the Off icons. As with the point cloud toggle, the
                    // starting icons come from the view model.
                    SetCurrentToggleState(toggleButton, PointStreamApp.Instance.m_renderSettingsViewModel.PanosHidden ? ToggleState.Off : ToggleState.On, iconsSmall, iconsLarge);

                    // when a new input file is opened, we need to update the Revit UI to reflect the reset render settings
                    PointStreamApp.Instance.m_renderSettingsViewModel.PropertyChanged += (sender, args) =>
                    {
                        if (args.PropertyName == "PanosHidden" || args.PropertyName == "RenderSettings")
                        {
                            // Unlike the other handlers in this file, this one sets the icons
                            // directly inside the PropertyChanged handler instead of queuing the
                            // change through the ribbon update event.
                            SetCurrentToggleState(toggleButton, PointStreamApp.Instance.m_renderSettingsViewModel.PanosHidden ? ToggleState.Off : ToggleState.On, iconsSmall, iconsLarge);
                        }
                    };
                }
            },
            new SplitButtonDefinition
            {
                Name = "SplitButtonViewPano",
                Label = "View Pano",
                IsSynchronizedWithCurrentItem = false,
                Helpfile = "ViewPano",
                Items = new List<IRibbonItemProvider>()
                {
                    new PushButtonDefinition<ViewPanoCmd, ProjectOnlyAvailability>
                    {
                        // IsSynchronizedWithCurrentItem is false on the enclosing split button, so
                        // its face stays fixed regardless of which of these two buttons was used
                        // last.
                        Name = "ButtonViewPano",
                        Label = "View Pano",
                        Tooltip = "Select a pano symbol to view panoramic image",
                        IconLarge = "icons/view-pano-light-32.png",
                        Helpfile = "ViewPano"
                    },
                    new PushButtonDefinition<CreatePanoViewTemplate, ProjectOnlyAvailability>
                    {
                        Name = "ButtonCreatePanoViewTemplate",
                        Label = "Create Pano View Template",
                        Tooltip = "Create or update the view template for panoramic views",
                        IconLarge = "icons/create-pano-view-template-light-32.png",
                        Helpfile = "CreatePanoViewTemplate"
                    }
                }
            },
        };

        /// <summary>
        /// Clipping panel: a stack holding the shape split button and the invert button, followed
        /// by the manage button.
        /// </summary>
        public static readonly IRibbonDefinition[] PanelClipping =
        {
            new StackedItemsDefinition
            {
                // Exactly two items, which fits the 2-or-3 limit enforced by
                // StackedItemsDefinition.Create.
                Items = new List<IRibbonItemProvider>
                {
                    new SplitButtonDefinition
                    {
                        // IsSynchronizedWithCurrentItem is true here, so the split button's face
                        // follows the clipping shape used last.
                        Name = "SplitButtonClipping",
                        Label = "Clipping Region",
                        IsSynchronizedWithCurrentItem = true,
                        Helpfile = "ClippingFence",
                        Items = new List<IRibbonItemProvider>
                        {
                            new PushButtonDefinition<ClipCmd<PickModePolygon>, ProjectOnlyAvailability>
                            {
                                // The three shape buttons share one command type, parameterized by
                                // the pick mode used to draw the region.
                                Name = "ButtonClipPoly",
                                Label = "Fence",
                                IconSmall = "icons/clip-poly-inside-light-16.png",
                                IconLarge = "icons/clip-poly-inside-light-32.png",
                                Helpfile = "ClippingFence",
                                Tooltip = "Create a clipping region by drawing a polygon",
                                LongDescription = "Create a custom clipping region by drawing a Polygon. This allows you to focus on specific areas of the point cloud by defining an irregularly shaped region of interest."
                            },
                            new PushButtonDefinition<ClipCmd<PickModeRectangle>, ProjectOnlyAvailability>
                            {
                                Name = "ButtonClipRect",
                                Label = "Window",
                                IconSmall = "icons/clip-rect-inside-light-16.png",
                                IconLarge = "icons/clip-rect-inside-light-32.png",
                                Helpfile = "ClippingWindow",
                                Tooltip = "Create a rectangular clipping region",
                                LongDescription = "Create a rectangular clipping region by dragging out a rectangle. This allows you to quickly isolate and examine specific sections of the point cloud within a defined rectangular area."
                            },
                            new PushButtonDefinition<ClipCmd<PickModeCircle>, ProjectOnlyAvailability>
                            {
                                Name = "ButtonClipCircle",
                                Label = "Circle",
                                IconSmall = "icons/clip-crcl-inside-light-16.png",
                                IconLarge = "icons/clip-crcl-inside-light-32.png",
                                Helpfile = "ClippingCircle",
                                Tooltip = "Create a circular clipping region by drawing a circle",
                                LongDescription = "Create a circular clipping region by drawing a circle. This allows you to focus on specific areas of the point cloud by defining a circular region of interest, which can be useful for isolating round features like tanks, pipes, or columns."
                            },
                        }
                    },                            
                    new PushButtonDefinition<ClipInvertCmd, ProjectOnlyAvailability>
                    {
                        Name = "ButtonInvertClipping",
                        Label = "Invert",
                        IconSmall = "icons/clip-toggle-outside-light-16.png",
                        IconLarge = "icons/clip-toggle-outside-light-32.png",
                        Helpfile = "ClippingInvert",
                        Tooltip = "Invert current clipping section",
                        LongDescription = "Inverts the current clipping region, switching between showing the inside and outside of the defined area. Use this to quickly hide complex areas, where multiple clipping operations from different view directions are used to isolate or \"crop\" a complex region; applying Invert then hides this isolated region instead of requiring manual selection of all remaining geometry."
                    }
                
                }
            },
            new PushButtonDefinition<ClipManageCmd, ProjectOnlyAvailability>
            {
                Name = "ButtonClippingManage",
                Label = "Manage",
                IconSmall = "icons/clip-list-light-16.png",
                IconLarge = "icons/clip-list-light-32.png",                  
                Helpfile = "ClippingManage",
                Tooltip = "Manage clipping regions",
                LongDescription = "Open the Clipping Manager to save the current clipping state or to manage existing clipping regions. You can save the current clipping configuration as a named preset for easy recall later, allowing you to switch between different views of your point cloud data. In the Clipping Manager, you can also view a list of all saved clipping regions, toggle their visibility, or delete them if they are no longer needed."
            },
        };

        /// <summary>
        /// Analysis panel: the analysis toggle, followed by color map and update buttons that each
        /// use their own availability class.
        /// </summary>
        public static readonly IRibbonDefinition[] PanelAnalyze =
        {
            new ToggleButtonDefinition<ToggleAnalysisCmd, ProjectOnlyAvailability>
            {
                Name = "ButtonEnableAnalysis",
                Label = "Quality\nAnalysis",
                Tooltip = "Enable Distance Analysis",
                IconsLarge = new string[2]
                {
                    "icons/quality-analysis-on-light-32.png",
                    "icons/quality-analysis-off-light-32.png"
                },
                Helpfile = "QA-Toggle",
                LongDescription = "Generates a visual comparison between the selected Revit geometry and the associated point cloud. On first use, select the geometry and run the command to calculate distances from point cloud points to the model surfaces. Results are displayed using the active color map to highlight deviations. On subsequent uses, the command toggles the visibility of the last analysis without recalculating.",
                OnCreated = (PushButton toggleButton, string[] iconsSmall, string[] iconsLarge) =>
                {
                    // Analysis counts as on only when a render mode override is active and that
                    // override is the Analysis mode. An override to any other mode shows the Off
                    // icons.
                    bool analysisOn = PointStreamApp.Instance.m_renderSettingsViewModel.HasRenderModeOverride && PointStreamApp.Instance.m_renderSettingsViewModel.RenderModeOverride == CLI.RenderMode.Analysis;
                    SetCurrentToggleState(toggleButton, analysisOn ? ToggleState.On : ToggleState.Off, iconsSmall, iconsLarge);

                    // when a new input file is opened, we need to update the Revit UI to reflect the reset render settings
                    PointStreamApp.Instance.m_renderSettingsViewModel.PropertyChanged += (sender, args) =>
                    {
                        // Any of these four properties triggers a recomputation of the icons. A
                        // full settings reset is covered by RenderSettings.
                        if (args.PropertyName == "Hidden" || args.PropertyName == "RenderSettings" || 
                            args.PropertyName == "HasRenderModeOverride" || args.PropertyName == "RenderModeOverride")
                        {
                            // Unlike the visibility toggle, the state is computed at notification
                            // time and captured by the closure, so the queued update applies the
                            // value seen when this notification fired.
                            bool analysisOn_ = PointStreamApp.Instance.m_renderSettingsViewModel.HasRenderModeOverride && PointStreamApp.Instance.m_renderSettingsViewModel.RenderModeOverride == CLI.RenderMode.Analysis;
                            RibbonController._ribbonUpdateEventHandler.PrepareForNextEvent(() => SetCurrentToggleState(toggleButton, analysisOn_ ? ToggleState.On : ToggleState.Off, iconsSmall, iconsLarge));
                            RibbonController._ribbonUpdateEvent.Raise();
                        }
                    };
                }
            },
            new PushButtonDefinition<SetColorMapCmd, QualityAnalysisColorMapsAvailability>
            {
                Name = "ButtonSetColorMap",
                Label = "Color Map",
                Tooltip = "Select color map from the list of presets",
                IconLarge = "icons/quality-analysis-colormaps-light-32.png",
                Helpfile = "QA-ColorMap",
                LongDescription = "Opens the Color Map editor, allowing you to create, edit, and manage distance-to-color relationships for the analysis visualization. You can assign a color map by selecting it from the list, which immediately updates the display. Color maps help interpret distance values by mapping them to intuitive visual gradients."
            },
            new PushButtonDefinition<UpdateAnalysisCmd, QualityAnalysisUpdateAvailability>
            {
                Name = "ButtonUpdateAnalysis",
                Label = "Update",
                Tooltip = "Update analysis based on current selection",
                IconLarge = "icons/quality-analysis-refresh-light-32.png",
                Helpfile = "QA-Update",
                LongDescription = "Recalculates the point cloud-to-geometry distances for the currently selected Revit elements, using the active color map. Use this after changing your selection or modifying geometry."
            },
        };

        /// <summary>
        /// Tools panel: the ICP align and measure plane entries are null unless EXPERIMENTAL is
        /// set. Set survey coordinate system and measure points are always present.
        /// </summary>
        public static readonly IRibbonDefinition[] PanelTools =
        {
            PointStreamApp.EXPERIMENTAL ? new PushButtonDefinition<AlignCmd, ProjectOnlyAvailability>
            {
                Name = "ButtonIcpAlign",
                Label = "ICP Align",
                Tooltip = "Icp align",
                IconLarge = "icons/insert-mesh-light-32.png",
                Helpfile = ""
            } : null,
            new PushButtonDefinition<SetSurveyPointCmd, ProjectOnlyAvailability>
            {
                Name = "ButtonSetSurveyPt",
                Label = "Set Survey\nCoordinate System",
                Tooltip = "Change the survey coordinate system so that it corresponds to the system of a selected point cloud",
                IconLarge = "icons/set-survey-point-light-32.png",
                Helpfile = "SetSurveyCoordinateSystem"
            },
            new PushButtonDefinition<MeasurePointsCmd, ProjectOnlyAvailability>
            {
                Name = "ButtonMeasurePoints",
                Label = "Measure Points",
                Tooltip = "Click on the point cloud to create point symbols",
                IconLarge = "icons/measure-point-light-32.png",
                Helpfile = "MeasurePoints"
            },
            PointStreamApp.EXPERIMENTAL ? new PushButtonDefinition<MeasurePlaneCmd, ProjectOnlyAvailability>
            {
                Name = "ButtonMeasurePlane",
                Label = "Measure Plane",
                Tooltip = "Click on a planar region in the point cloud and create a work plane",
                IconLarge = "icons/measure-plane-light-32.png",
                Helpfile = "MeasurePlane"
            } : null,
        };

        /// <summary>
        /// Help panel: two plain push buttons with no OnCreated logic.
        /// </summary>
        public static readonly IRibbonDefinition[] PanelHelp =
        {
            new PushButtonDefinition<LicenseCmd, ProjectOnlyAvailability>
            {
                Name = "ButtonLicense",
                Label = "Config/License",
                Tooltip = "Show license information",
                IconLarge = "icons/config-light-32.png",
                Helpfile = "License"
            },
            new PushButtonDefinition<ManagePointCloudsCmd, ProjectOnlyAvailability>
            {
                Name = "ButtonManagePointClouds",
                Label = "Manage\nPoint Clouds",
                Tooltip = "Review, add, or remove point cloud locations in this project",
                IconLarge = "icons/manage-point-clouds-light-32.png",
                Helpfile = "ManagePointCloudLocations"
            },
        };
    }

    /// <summary> 
    /// Visual element that displays a separator line in the ribbon.
    /// </summary>
    class SeparatorDefinition : IRibbonDefinition
    {
        /// <summary>
        /// Adds a panel separator and returns null, because a separator is not a RibbonItem. Create
        /// can therefore return null even when it succeeds.
        /// </summary>
        public RibbonItem Create(RibbonPanel panel, string assemblyPath)
        {
            panel.AddSeparator();
            return null;
        }
    }

    /// <summary>
    /// Serves both as a top-level panel definition through Create and as a child item provider, for
    /// example inside a stack, through CreateItemData and Initialize.
    /// </summary>
    class SplitButtonDefinition : IRibbonDefinition, IRibbonItemProvider
    {
        public List<IRibbonItemProvider> Items { get; set; }

        public string Name { get; set; }

        public string Label { get; set; }

        /// <summary>
        /// A field rather than a property. Initialize copies it onto the Revit split button after
        /// the children are added.
        /// </summary>
        public bool IsSynchronizedWithCurrentItem = false;

        public string Helpfile { get; set; }

        public RibbonItem Create(RibbonPanel panel, string assemblyPath)
        {
            // Adding SplitButtonData is expected to return a SplitButton. Any other result makes
            // Create return null and skips setting up the children.
            if (panel.AddItem(CreateItemData(assemblyPath)) is SplitButton button)
            {
                Initialize(button, assemblyPath);
                return button;
            }
            else
                return null;
        }

        /// <summary>
        /// Only Name and Label go into the data. Children, sync mode and help are applied in
        /// Initialize, because they need the created button.
        /// </summary>
        public RibbonItemData CreateItemData(string assemblyPath) =>
            new SplitButtonData(Name, Label);

        public void Initialize(RibbonItem ribbonItem, string assemblyPath)
        {
            if (ribbonItem is SplitButton button)
            {
                // Children are added in list order. A child whose item data is not PushButtonData,
                // such as a nested split button or a combo box, is skipped without an error.
                foreach (var item in Items)
                {
                    if (item.CreateItemData(assemblyPath) is PushButtonData pushButtonData)
                    {
                        var pushButton = button.AddPushButton(pushButtonData);
                        // Each child then initializes the button created from its own data, which
                        // is how per-button settings reach items inside the split button.
                        item.Initialize(pushButton, assemblyPath);
                    }
                }

                button.IsSynchronizedWithCurrentItem = IsSynchronizedWithCurrentItem;

                // A null or empty Helpfile skips contextual help for the split button itself. The
                // children set their own help in their Initialize.
                if (!string.IsNullOrEmpty(Helpfile))
                    button.SetContextualHelp(ResourceHelper.CreateHelp(Helpfile));
            }
        }
    }

    /// <summary>
    /// Builds a vertical stack of items in one panel slot, using Revit's stacked-items API.
    /// </summary>
    class StackedItemsDefinition : IRibbonDefinition
    {
        public List<IRibbonItemProvider> Items { get; set; }

        public RibbonItem Create(RibbonPanel panel, string assemblyPath)
        {
            // Item data for every child is created first, because Revit builds a whole stack in a
            // single AddStackedItems call.
            var itemData = Items.Select(item => item.CreateItemData(assemblyPath)).ToArray();
            IList<RibbonItem> stackedItems;

            // Only 2 or 3 items are accepted, matching the AddStackedItems overloads used here.
            // Any other count, including zero, throws InvalidOperationException, and a null Items
            // list already throws inside Select.
            if (itemData.Length == 2)
                stackedItems = panel.AddStackedItems(itemData[0], itemData[1]);
            else if (itemData.Length == 3)
                stackedItems = panel.AddStackedItems(itemData[0], itemData[1], itemData[2]);
            else
                throw new InvalidOperationException("StackedItemsDefinition supports only 2 or 3 items.");

            // The returned items are paired with Items by index, so their order must match. In the
            // display panel, index 0 is the point-size combo box definition and index 1 is the
            // settings button.
            for (int i = 0; i < stackedItems.Count ; ++i)
            { 
                var ribbonItem = stackedItems[i];
                var item = Items[i];
                item.Initialize(ribbonItem, assemblyPath);
            }

            // Returns the first stacked item as the stack's result. It is null only if Revit
            // returned an empty list.
            return stackedItems.FirstOrDefault();
        }
    }
}
