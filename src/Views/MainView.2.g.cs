#pragma warning disable 1591

namespace LosslessExtract.Views
{
    /// <summary>
    /// MainView.
    /// </summary>
    [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IUIElementOverrides")]
    [global::WinRT.WinRTExposedType(typeof(global::WinRT.LosslessExtractVtableClasses.LosslessExtract_Views_MainViewWinRTTypeDetails))]
    public sealed partial class MainView : global::Microsoft.UI.Xaml.Controls.UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector, global::LosslessExtract.Core.Services.Preview.IVideoFrameSink
    {
        /// <summary>
        /// MainView_obj225_Bindings.
        /// </summary>
        private partial class MainView_obj225_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainView_Bindings
        {
            // IsEnabled
            private void Update_IsEnabled(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    if ((obj225.Target as global::Microsoft.UI.Xaml.Controls.Grid) != null) MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity((obj225.Target as global::Microsoft.UI.Xaml.Controls.Grid), (double)LookupConverter("BoolToOpacityConverter").Convert(obj, typeof(double), null, null));
                    MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj226, obj);
                }
            }
            // IsSelected
            private void Update_IsSelected(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ToggleButton_IsChecked(obj226, obj, null);
                }
            }
            // Title
            private void Update_Title(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj227, obj, null);
                }
            }
            // EditInfo
            private void Update_EditInfo(global::LosslessExtract.Core.Models.ChapterEditInfo obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj227, obj, null);
                }
            }
            // FormattedDuration
            private void Update_FormattedDuration(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj228, obj, null);
                }
            }

            private void UpdateTwoWay_226_IsChecked()
            {
                if (initialized)
                {
                    if (dataRoot != null)
                    {
                        dataRoot.IsSelected = obj226.IsChecked.Value;
                    }
                }
            }

            /// <summary>
            /// MainView_obj225_BindingsTracking.
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2501")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private class MainView_obj225_BindingsTracking
            {
                private global::System.WeakReference<MainView_obj225_Bindings> weakRefToBindingObj;

                public MainView_obj225_BindingsTracking(MainView_obj225_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<MainView_obj225_Bindings>(obj);
                }

                public MainView_obj225_Bindings TryGetBindingObject()
                {
                    MainView_obj225_Bindings bindingObject = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObject);
                        if (bindingObject == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObject;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    MainView_obj225_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propertyName = e.PropertyName;
                        if (string.IsNullOrEmpty(propertyName))
                        {
                            // Refresh all properties on a dependency object
                            var dp_obj = sender as global::LosslessExtract.Core.Models.SACDTrackDisplayItem;
                            if (dp_obj != null)
                            {
                                bindings.Update_IsPlaying(dp_obj.IsPlaying, DATA_CHANGED);
                                bindings.Update_IsEnabled(dp_obj.IsEnabled, DATA_CHANGED);
                                bindings.Update_IsSelected(dp_obj.IsSelected, DATA_CHANGED);
                                bindings.Update_Title(dp_obj.Title, DATA_CHANGED);
                                bindings.Update_FormattedDuration(dp_obj.FormattedDuration, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch(propertyName)
                            {
                                case "IsPlaying":
                                {
                                    // 'using' converter called in update function
                                    var dp_obj = sender as global::LosslessExtract.Core.Models.SACDTrackDisplayItem;
                                    if (dp_obj != null)
                                    {
                                        bindings.Update_IsPlaying(dp_obj.IsPlaying, DATA_CHANGED);
                                    }
                                }
                                break;
                                case "IsEnabled":
                                {
                                    // 'using' converter called in update function
                                    var dp_obj = sender as global::LosslessExtract.Core.Models.SACDTrackDisplayItem;
                                    if (dp_obj != null)
                                    {
                                        bindings.Update_IsEnabled(dp_obj.IsEnabled, DATA_CHANGED);
                                    }
                                }
                                break;
                                case "IsSelected":
                                {
                                    var dp_obj = sender as global::LosslessExtract.Core.Models.SACDTrackDisplayItem;
                                    if (dp_obj != null)
                                    {
                                        bindings.Update_IsSelected(dp_obj.IsSelected, DATA_CHANGED);
                                    }
                                }
                                break;
                                case "Title":
                                {
                                    var dp_obj = sender as global::LosslessExtract.Core.Models.SACDTrackDisplayItem;
                                    if (dp_obj != null)
                                    {
                                        bindings.Update_Title(dp_obj.Title, DATA_CHANGED);
                                    }
                                }
                                break;
                                case "FormattedDuration":
                                {
                                    var dp_obj = sender as global::LosslessExtract.Core.Models.SACDTrackDisplayItem;
                                    if (dp_obj != null)
                                    {
                                        bindings.Update_FormattedDuration(dp_obj.FormattedDuration, DATA_CHANGED);
                                    }
                                }
                                break;
                                default:
                                break;
                            }
                        }
                    }
                }

                public void UpdateChildListeners_(global::LosslessExtract.Core.Models.SACDTrackDisplayItem obj)
                {
                    MainView_obj225_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (bindings.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindings.dataRoot).PropertyChanged -= PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            bindings.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;
                        }
                    }
                }

                public void RegisterTwoWayListener_226(global::Microsoft.UI.Xaml.Controls.CheckBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton.IsCheckedProperty, (sender, prop) =>
                    {
                        MainView_obj225_Bindings bindings;
                        bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_226_IsChecked();
                        }
                    });
                }
            }
        }
        /// <summary>
        /// MainView_obj241_Bindings.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2501")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedType(typeof(global::WinRT.LosslessExtractVtableClasses.LosslessExtract_Views_MainView_MainView_obj138_BindingsWinRTTypeDetails))]
        private class MainView_obj241_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainView_Bindings
        {
            private global::LosslessExtract.Core.Models.SACDTrackDisplayItem dataRoot;

            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);

            private global::Microsoft.UI.Xaml.ResourceDictionary localResources;
            private global::System.WeakReference<global::Microsoft.UI.Xaml.FrameworkElement> converterLookupRoot;

            // Update methods for each path node used in binding steps.
            private MainView_obj241_BindingsTracking bindingsTracking;
            private bool removedDataContextHandler;

            private global::System.WeakReference obj241;
            private global::Microsoft.UI.Xaml.Controls.CheckBox obj242;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj243;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj244;

            public MainView_obj241_Bindings()
            {
                bindingsTracking = new MainView_obj241_BindingsTracking(this);
            }

            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
            		case 241:
            		{
            			obj241 = new global::System.WeakReference((global::Microsoft.UI.Xaml.Controls.Grid)target);
            		}
            		break;
            		case 242:
            		{
            			obj242 = (global::Microsoft.UI.Xaml.Controls.CheckBox)target;
            			bindingsTracking.RegisterTwoWayListener_242(obj242);
                    }
            		break;
            		case 243:
            		{
            			obj243 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
            		}
            		break;
            		case 244:
            		{
            			obj244 = (global::Microsoft.UI.Xaml.Controls.TextBlock)target;
            		}
            		break;
                }
                return;
            }

            /// <summary>
            /// GetBindingConnector(int connectionId, object target).
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2501")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target)
            {
                global::Microsoft.UI.Xaml.Markup.IComponentConnector returnValue = null;
                return returnValue;
            }

            public void DataContextChangedHandler(global::Microsoft.UI.Xaml.FrameworkElement sender, global::Microsoft.UI.Xaml.DataContextChangedEventArgs args)
            {
                if (SetDataRoot(args.NewValue))
                {
                    Update();
                }
            }

            public bool ProcessBinding(uint phase)
            {
                throw new global::System.NotSupportedException();
            }

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
                return nextPhase;
            }

            public void ResetTemplate()
            {
                Recycle();
            }

            public void ProcessBindings(global::System.Object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                switch(phase)
                {
                    case 0:
                        nextPhase = -1;
                        SetDataRoot(item);
                        if (!removedDataContextHandler)
                        {
                            removedDataContextHandler = true;
                            var element = obj241.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                            if (element != null)
                            {
                                element.DataContextChanged -= DataContextChangedHandler;
                            }
                        }

                        initialized = true;
                        Update_(global::WinRT.CastExtensions.As<global::LosslessExtract.Core.Models.SACDTrackDisplayItem>(item), (1 << (int)phase));
                        break;
                    case 1:
                        Update_(global::WinRT.CastExtensions.As<global::LosslessExtract.Core.Models.SACDTrackDisplayItem>(item), (1 << (int)phase));
                        break;
                    default:
                        Update_(global::WinRT.CastExtensions.As<global::LosslessExtract.Core.Models.SACDTrackDisplayItem>(item), (1 << (int)phase));
                        break;
                }

            }

            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
            }

            // IMainView_Bindings

            public void Initialize()
            {
                if (!initialized)
                {
                    Update();
                }
            }
            
            public void Update()
            {
                Update_(dataRoot, NOT_PHASED);
                initialized = true;
            }

            public void StopTracking()
            {
                bindingsTracking.ReleaseAllListeners();
                initialized = false;
            }

            public void DisconnectUnloadedObject(int connectionId)
            {
                throw new global::System.ArgumentException("No unloadable elements to disconnect.");
            }

            public bool SetDataRoot(object newDataRoot)
            {
                bindingsTracking.ReleaseAllListeners();
                if (newDataRoot != null)
                {
                    dataRoot = (global::LosslessExtract.Core.Models.SACDTrackDisplayItem)newDataRoot;
                    return true;
                }
                return false;
            }

            public void SetConverterLookupRoot(global::Microsoft.UI.Xaml.FrameworkElement rootElement)
            {
                this.converterLookupRoot = new global::System.WeakReference<global::Microsoft.UI.Xaml.FrameworkElement>(rootElement);
            }

            public global::Microsoft.UI.Xaml.Data.IValueConverter LookupConverter(string key)
            {
                if (localResources == null)
                {
                    converterLookupRoot.TryGetTarget(out global::Microsoft.UI.Xaml.FrameworkElement rootElement);
                    localResources = rootElement.Resources;
                    converterLookupRoot = null;
                }

                return localResources.ContainsKey(key)
                    ? (global::Microsoft.UI.Xaml.Data.IValueConverter)localResources[key]
                    : (global::Microsoft.UI.Xaml.Data.IValueConverter)global::Microsoft.UI.Xaml.Application.Current.Resources[key];
            }

            // Update_ methods.
            private void Update_(global::LosslessExtract.Core.Models.SACDTrackDisplayItem obj,  int phase)
            {
                bindingsTracking.UpdateChildListeners_(obj);
                if (obj != null)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        Update_IsPlaying(obj.IsPlaying, phase);
                        Update_IsEnabled(obj.IsEnabled, phase);
                        Update_IsSelected(obj.IsSelected, phase);
                        Update_Title(obj.Title, phase);
                    }
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_EditInfo(obj.EditInfo, phase);
                    }
                    if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                    {
                        Update_FormattedDuration(obj.FormattedDuration, phase);
                    }
                }
            }
            // IsPlaying
            private void Update_IsPlaying(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    if ((obj241.Target as global::Microsoft.UI.Xaml.Controls.Grid) != null) MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Panel_Background((obj241.Target as global::Microsoft.UI.Xaml.Controls.Grid), (global::Microsoft.UI.Xaml.Media.Brush)LookupConverter("IsPlayingToBackgroundConverter").Convert(obj, typeof(global::Microsoft.UI.Xaml.Media.Brush), null, null), null);
                }
            }
            // using_BoolToOpacityConverter
            private void Update_IsEnabled(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    if ((obj241.Target as global::Microsoft.UI.Xaml.Controls.Grid) != null) MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity((obj241.Target as global::Microsoft.UI.Xaml.Controls.Grid), (double)LookupConverter("BoolToOpacityConverter").Convert(obj, typeof(double), null, null));
                    MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj242, obj);
                }
            }
            // IsSelected
            private void Update_IsSelected(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ToggleButton_IsChecked(obj242, obj, null);
                }
            }
            // Title
            private void Update_Title(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj243, obj, null);
                }
            }
            // EditInfo
            private void Update_EditInfo(global::LosslessExtract.Core.Models.ChapterEditInfo obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj243, obj, null);
                }
            }
            // FormattedDuration
            private void Update_FormattedDuration(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED | (1 << 0))) != 0)
                {
                    MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj244, obj, null);
                }
            }

            private void UpdateTwoWay_242_IsChecked()
            {
                if (initialized)
                {
                    if (dataRoot != null)
                    {
                        dataRoot.IsSelected = obj242.IsChecked.Value;
                    }
                }
            }

            /// <summary>
            /// MainView_obj241_BindingsTracking.
            /// </summary>
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2501")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private class MainView_obj241_BindingsTracking
            {
                private global::System.WeakReference<MainView_obj241_Bindings> weakRefToBindingObj;

                public MainView_obj241_BindingsTracking(MainView_obj241_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<MainView_obj241_Bindings>(obj);
                }

                public MainView_obj241_Bindings TryGetBindingObject()
                {
                    MainView_obj241_Bindings bindingObject = null;
                    if (weakRefToBindingObj != null)
                    {
                        weakRefToBindingObj.TryGetTarget(out bindingObject);
                        if (bindingObject == null)
                        {
                            weakRefToBindingObj = null;
                            ReleaseAllListeners();
                        }
                    }
                    return bindingObject;
                }

                public void ReleaseAllListeners()
                {
                    UpdateChildListeners_(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    MainView_obj241_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        string propertyName = e.PropertyName;
                        if (string.IsNullOrEmpty(propertyName))
                        {
                            // Refresh all properties on a dependency object
                            var dp_obj = sender as global::LosslessExtract.Core.Models.SACDTrackDisplayItem;
                            if (dp_obj != null)
                            {
                                bindings.Update_IsPlaying(dp_obj.IsPlaying, DATA_CHANGED);
                                bindings.Update_IsEnabled(dp_obj.IsEnabled, DATA_CHANGED);
                                bindings.Update_IsSelected(dp_obj.IsSelected, DATA_CHANGED);
                                bindings.Update_Title(dp_obj.Title, DATA_CHANGED);
                                bindings.Update_FormattedDuration(dp_obj.FormattedDuration, DATA_CHANGED);
                            }
                        }
                        else
                        {
                            switch(propertyName)
                            {
                                case "IsPlaying":
                                {
                                    // 'using' converter called in update function
                                    var dp_obj = sender as global::LosslessExtract.Core.Models.SACDTrackDisplayItem;
                                    if (dp_obj != null)
                                    {
                                        bindings.Update_IsPlaying(dp_obj.IsPlaying, DATA_CHANGED);
                                    }
                                }
                                break;
                                case "IsEnabled":
                                {
                                    // 'using' converter called in update function
                                    var dp_obj = sender as global::LosslessExtract.Core.Models.SACDTrackDisplayItem;
                                    if (dp_obj != null)
                                    {
                                        bindings.Update_IsEnabled(dp_obj.IsEnabled, DATA_CHANGED);
                                    }
                                }
                                break;
                                case "IsSelected":
                                {
                                    var dp_obj = sender as global::LosslessExtract.Core.Models.SACDTrackDisplayItem;
                                    if (dp_obj != null)
                                    {
                                        bindings.Update_IsSelected(dp_obj.IsSelected, DATA_CHANGED);
                                    }
                                }
                                break;
                                case "Title":
                                {
                                    var dp_obj = sender as global::LosslessExtract.Core.Models.SACDTrackDisplayItem;
                                    if (dp_obj != null)
                                    {
                                        bindings.Update_Title(dp_obj.Title, DATA_CHANGED);
                                    }
                                }
                                break;
                                case "FormattedDuration":
                                {
                                    var dp_obj = sender as global::LosslessExtract.Core.Models.SACDTrackDisplayItem;
                                    if (dp_obj != null)
                                    {
                                        bindings.Update_FormattedDuration(dp_obj.FormattedDuration, DATA_CHANGED);
                                    }
                                }
                                break;
                                default:
                                break;
                            }
                        }
                    }
                }

                public void UpdateChildListeners_(global::LosslessExtract.Core.Models.SACDTrackDisplayItem obj)
                {
                    MainView_obj241_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        if (bindings.dataRoot != null)
                        {
                            ((global::System.ComponentModel.INotifyPropertyChanged)bindings.dataRoot).PropertyChanged -= PropertyChanged_;
                        }
                        if (obj != null)
                        {
                            bindings.dataRoot = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_;
                        }
                    }
                }

                public void RegisterTwoWayListener_242(global::Microsoft.UI.Xaml.Controls.CheckBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton.IsCheckedProperty, (sender, prop) =>
                    {
                        MainView_obj241_Bindings bindings;
                        bindings = TryGetBindingObject();
                        if (bindings != null)
                        {
                            bindings.UpdateTwoWay_242_IsChecked();
                        }
                    });
                }
            }
        }
        /// <summary>
        /// MainView_obj113_Bindings.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2501")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedType(typeof(global::WinRT.LosslessExtractVtableClasses.LosslessExtract_Views_MainView_MainView_obj138_BindingsWinRTTypeDetails))]
        private partial class MainView_obj113_Bindings : global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainView_Bindings
        {
            private global::LosslessExtract.Core.Models.MediaFile dataRoot;

            private bool initialized = false;
            private const int NOT_PHASED = (1 << 31);
            private const int DATA_CHANGED = (1 << 30);

            private global::Microsoft.UI.Xaml.ResourceDictionary localResources;
            private global::System.WeakReference<global::Microsoft.UI.Xaml.FrameworkElement> converterLookupRoot;

            // Update methods for each path node used in binding steps.
            private MainView_obj113_BindingsTracking bindingsTracking;
            private bool removedDataContextHandler;

            private global::System.WeakReference obj113;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj114;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj115;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj116;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj117;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj118;
            private global::Microsoft.UI.Xaml.Controls.Grid obj119;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj120;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj121;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj122;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj123;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj124;
            private global::Microsoft.UI.Xaml.Controls.ProgressBar obj125;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj126;
            private global::Microsoft.UI.Xaml.Controls.Image obj127;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj128;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj129;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj130;
            private global::Microsoft.UI.Xaml.Controls.ProgressBar obj131;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj132;
            private global::Microsoft.UI.Xaml.Controls.Image obj133;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj134;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj135;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj136;
            private global::Microsoft.UI.Xaml.Controls.RadioButton obj141;
            private global::Microsoft.UI.Xaml.Controls.RadioButton obj142;
            private global::Microsoft.UI.Xaml.Controls.Button obj143;
            private global::Microsoft.UI.Xaml.Controls.BitmapIcon obj144;
            private global::Microsoft.UI.Xaml.Controls.BitmapIcon obj145;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj146;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj147;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj148;
            private global::Microsoft.UI.Xaml.Controls.Button obj149;
            private global::Microsoft.UI.Xaml.Controls.Button obj150;
            private global::Microsoft.UI.Xaml.Controls.CheckBox obj151;
            private global::Microsoft.UI.Xaml.Controls.CheckBox obj152;
            private global::Microsoft.UI.Xaml.Controls.ItemsRepeater obj153;
            private global::Microsoft.UI.Xaml.Controls.ItemsRepeater obj176;
            private global::Microsoft.UI.Xaml.Controls.Button obj177;
            private global::Microsoft.UI.Xaml.Controls.Button obj178;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj185;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj186;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj187;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj188;
            private global::Microsoft.UI.Xaml.Controls.Border obj189;
            private global::Microsoft.UI.Xaml.Controls.ItemsRepeater obj190;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj220;
            private global::Microsoft.UI.Xaml.Controls.StackPanel obj221;
            private global::Microsoft.UI.Xaml.Controls.Grid obj222;
            private global::Microsoft.UI.Xaml.Controls.ItemsRepeater obj223;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj232;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj233;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj234;
            private global::Microsoft.UI.Xaml.Controls.Button obj235;
            private global::Microsoft.UI.Xaml.Documents.Run obj236;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj237;
            private global::Microsoft.UI.Xaml.Controls.Grid obj238;
            private global::Microsoft.UI.Xaml.Controls.ItemsRepeater obj239;
            private global::Microsoft.UI.Xaml.Controls.ComboBox obj248;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj249;
            private global::Microsoft.UI.Xaml.Controls.Button obj250;
            private global::Microsoft.UI.Xaml.Documents.Run obj251;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj252;
            private global::Microsoft.UI.Xaml.Controls.MenuFlyoutItem obj253;
            private global::Microsoft.UI.Xaml.Controls.Button obj254;
            private global::Microsoft.UI.Xaml.Controls.Image obj255;
            private global::Microsoft.UI.Xaml.Controls.Image obj256;
            private global::Microsoft.UI.Xaml.Controls.ProgressRing obj257;
            private global::Microsoft.UI.Xaml.Controls.Button obj258;
            private global::Microsoft.UI.Xaml.Controls.Button obj259;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj260;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj261;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj262;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj263;
            private global::Microsoft.UI.Xaml.Controls.Border obj264;
            private global::Microsoft.UI.Xaml.Controls.Border obj265;
            private global::Microsoft.UI.Xaml.Controls.Border obj266;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj267;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj268;
            private global::Microsoft.UI.Xaml.Documents.Run obj269;
            private global::Microsoft.UI.Xaml.Documents.Run obj270;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj271;
            private global::Microsoft.UI.Xaml.Controls.Button obj272;
            private global::Microsoft.UI.Xaml.Controls.Button obj273;
            private global::Microsoft.UI.Xaml.Controls.Button obj274;
            private global::Microsoft.UI.Xaml.Controls.Border obj275;
            private global::Microsoft.UI.Xaml.Controls.Image obj276;
            private global::Microsoft.UI.Xaml.Controls.FontIcon obj277;

            public MainView_obj113_Bindings()
            {
                bindingsTracking = new MainView_obj113_BindingsTracking(this);
            }
        }
    }
}
