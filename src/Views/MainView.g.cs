#pragma warning disable 1591

namespace LosslessExtract.Views
{
    partial class MainView : global::Microsoft.UI.Xaml.Controls.UserControl, global::LosslessExtract.Core.Services.Preview.IVideoFrameSink, global::Microsoft.UI.Xaml.Markup.IComponentConnector
    {
        private partial class MainView_obj155_Bindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainView_Bindings
        {
            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2501")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private class MainView_obj155_BindingsTracking
            {
                 private global::System.WeakReference<MainView_obj155_Bindings> weakRefToBindingObj; 
                 private global::LosslessExtract.Core.Models.AudioStream cache_Stream;

                public MainView_obj155_BindingsTracking(MainView_obj155_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<MainView_obj155_Bindings>(obj);
                }

                public MainView_obj155_Bindings TryGetBindingObject()
                {
                    MainView_obj155_Bindings bindingObject = null;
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
                UpdateChildListeners_Stream(null);
                }

                public void PropertyChanged_(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    MainView_obj155_Bindings bindings;
                    bindings = TryGetBindingObject();
                    if (null != bindings)
                    {
                    global::LosslessExtract.Core.Models.StreamDisplayItem obj = sender as global::LosslessExtract.Core.Models.StreamDisplayItem;
                                        if (string.IsNullOrEmpty(e.PropertyName))
                    {
                        if (obj != null)
                        {

                            bindings.Update_ChapterItems(obj.ChapterItems, DATA_CHANGED);
                            bindings.Update_IsExpanded(obj.IsExpanded, DATA_CHANGED);
                            bindings.Update_HasChapters(obj.HasChapters, DATA_CHANGED);
                            bindings.Update_IsSelected(obj.IsSelected, DATA_CHANGED);
                            bindings.Update_AvailableFormatNames(obj.AvailableFormatNames, DATA_CHANGED);
                            bindings.Update_SelectedFormatIndex(obj.SelectedFormatIndex, DATA_CHANGED);
                            bindings.Update_Stream(obj.Stream, DATA_CHANGED);
                            bindings.Update_ShowsUpsampledBadge(obj.ShowsUpsampledBadge, DATA_CHANGED);
                            bindings.Update_ShowsMonoBadge(obj.ShowsMonoBadge, DATA_CHANGED);
                            bindings.Update_ChevronGlyph(obj.ChevronGlyph, DATA_CHANGED);
                        }
                    }
                    else
                    {
                        switch(e.PropertyName)
                        {
                            case "ChapterItems":
                                if (obj != null)
                                {
                                    bindings.Update_ChapterItems(obj.ChapterItems, DATA_CHANGED);
                                }
                                break;
                            case "IsExpanded":
                                if (obj != null)
                                {
                                    bindings.Update_IsExpanded(obj.IsExpanded, DATA_CHANGED);
                                }
                                break;
                            case "HasChapters":
                                if (obj != null)
                                {
                                    bindings.Update_HasChapters(obj.HasChapters, DATA_CHANGED);
                                }
                                break;
                            case "IsSelected":
                                if (obj != null)
                                {
                                    bindings.Update_IsSelected(obj.IsSelected, DATA_CHANGED);
                                }
                                break;
                            case "AvailableFormatNames":
                                if (obj != null)
                                {
                                    bindings.Update_AvailableFormatNames(obj.AvailableFormatNames, DATA_CHANGED);
                                }
                                break;
                            case "SelectedFormatIndex":
                                if (obj != null)
                                {
                                    bindings.Update_SelectedFormatIndex(obj.SelectedFormatIndex, DATA_CHANGED);
                                }
                                break;
                            case "Stream":
                                if (obj != null)
                                {
                                    bindings.Update_Stream(obj.Stream, DATA_CHANGED);
                                }
                                break;
                            case "ShowsUpsampledBadge":
                                if (obj != null)
                                {
                                    bindings.Update_ShowsUpsampledBadge(obj.ShowsUpsampledBadge, DATA_CHANGED);
                                }
                                break;
                            case "ShowsMonoBadge":
                                if (obj != null)
                                {
                                    bindings.Update_ShowsMonoBadge(obj.ShowsMonoBadge, DATA_CHANGED);
                                }
                                break;
                            case "ChevronGlyph":
                                if (obj != null)
                                {
                                    bindings.Update_ChevronGlyph(obj.ChevronGlyph, DATA_CHANGED);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    }
                }

                public void UpdateChildListeners_(global::LosslessExtract.Core.Models.StreamDisplayItem obj)
                {
                    MainView_obj155_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        
                        // Remove and set PropertyChanged handler to data root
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
public void PropertyChanged_Stream(object sender, global::System.ComponentModel.PropertyChangedEventArgs e)
                {
                    MainView_obj155_Bindings bindings;
                    bindings = TryGetBindingObject();
                    if (null != bindings)
                    {
                    global::LosslessExtract.Core.Models.AudioStream obj = sender as global::LosslessExtract.Core.Models.AudioStream;
                                        if (string.IsNullOrEmpty(e.PropertyName))
                    {
                        if (obj != null)
                        {

                            bindings.Update_Stream_DisplayCodecName(obj.DisplayCodecName, DATA_CHANGED);
                            bindings.Update_Stream_IsLossyCodec(obj.IsLossyCodec, DATA_CHANGED);
                            bindings.Update_Stream_FormattedSampleRate(obj.FormattedSampleRate, DATA_CHANGED);
                            bindings.Update_Stream_FormattedBitDepth(obj.FormattedBitDepth, DATA_CHANGED);
                            bindings.Update_Stream_FormattedChannelLayout(obj.FormattedChannelLayout, DATA_CHANGED);
                        }
                    }
                    else
                    {
                        switch(e.PropertyName)
                        {
                            case "DisplayCodecName":
                                if (obj != null)
                                {
                                    bindings.Update_Stream_DisplayCodecName(obj.DisplayCodecName, DATA_CHANGED);
                                }
                                break;
                            case "IsLossyCodec":
                                if (obj != null)
                                {
                                    bindings.Update_Stream_IsLossyCodec(obj.IsLossyCodec, DATA_CHANGED);
                                }
                                break;
                            case "FormattedSampleRate":
                                if (obj != null)
                                {
                                    bindings.Update_Stream_FormattedSampleRate(obj.FormattedSampleRate, DATA_CHANGED);
                                }
                                break;
                            case "FormattedBitDepth":
                                if (obj != null)
                                {
                                    bindings.Update_Stream_FormattedBitDepth(obj.FormattedBitDepth, DATA_CHANGED);
                                }
                                break;
                            case "FormattedChannelLayout":
                                if (obj != null)
                                {
                                    bindings.Update_Stream_FormattedChannelLayout(obj.FormattedChannelLayout, DATA_CHANGED);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    }
                }

                public void UpdateChildListeners_Stream(global::LosslessExtract.Core.Models.AudioStream obj)
                {
                    if (obj != cache_Stream)
                    {
                     
                        if (cache_Stream != null)
                        {
                        ((global::System.ComponentModel.INotifyPropertyChanged)cache_Stream).PropertyChanged -= PropertyChanged_Stream;
                        cache_Stream = null;
                        }

                        if (obj != null)
                        {
                            cache_Stream = obj;
                            ((global::System.ComponentModel.INotifyPropertyChanged)obj).PropertyChanged += PropertyChanged_Stream;
                        }
                    }
                }
            };
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2501")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.LosslessExtractVtableClasses.LosslessExtract_Views_MainView_MainView_obj138_BindingsWinRTTypeDetails))]
        private class MainView_obj180_Bindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainView_Bindings
        {
            private global::LosslessExtract.Core.Models.CDTrackDisplayItem dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (int)(-2147483648);
            private const int DATA_CHANGED = (int)(0x40000000);
            private global::Microsoft.UI.Xaml.ResourceDictionary localResources;
            private global::System.WeakReference<global::Microsoft.UI.Xaml.FrameworkElement> converterLookupRoot;
            private bool removedDataContextHandler;
            private global::System.WeakReference obj180;
            private global::Microsoft.UI.Xaml.Controls.CheckBox obj181;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj182;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj183;
            private MainView_obj180_Bindings.MainView_obj180_BindingsTracking bindingsTracking; 

            public MainView_obj180_Bindings()
            {
                bindingsTracking = new MainView_obj180_Bindings.MainView_obj180_BindingsTracking(this);
            }


            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 180:
                        obj180 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target));

                        break;
                    case 181:
                        obj181 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                        bindingsTracking.RegisterTwoWayListener_181(obj181);
                        break;
                    case 182:
                        obj182 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);

                        break;
                    case 183:
                        obj183 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);

                        break;
                    default:
                        break;
                }

            }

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
                return false;
            }

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)(args.Phase), out nextPhase);
                return nextPhase;
            }

            public void ResetTemplate()
            {
                Recycle();
            }

            public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        var element = obj180.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                        if (element != null)
                        {
                            element.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }

                Update_(global::WinRT.CastExtensions.As<global::LosslessExtract.Core.Models.CDTrackDisplayItem>(item), 1 << (int)phase);
            }


            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
            }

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
                    dataRoot = global::WinRT.CastExtensions.As<global::LosslessExtract.Core.Models.CDTrackDisplayItem>(newDataRoot);

                    return true;
                }

                return false;
            }

            public void SetConverterLookupRoot(global::Microsoft.UI.Xaml.FrameworkElement rootElement)
            {
                converterLookupRoot = new global::System.WeakReference<global::Microsoft.UI.Xaml.FrameworkElement>(rootElement);
            }

            public global::Microsoft.UI.Xaml.Data.IValueConverter LookupConverter(string key)
            {
                if (localResources == null)
                {
                    converterLookupRoot.TryGetTarget(out global::Microsoft.UI.Xaml.FrameworkElement rootElement);
                    localResources = rootElement.Resources;
                    converterLookupRoot = null;
                }

                 return (global::Microsoft.UI.Xaml.Data.IValueConverter)(localResources.ContainsKey(key) ? localResources[key] : global::Microsoft.UI.Xaml.Application.Current.Resources[key]);

            }

            // Update methods for each path node used in binding steps.
            private void Update_(global::LosslessExtract.Core.Models.CDTrackDisplayItem obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_(obj);
                if (null != obj)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED |(1 << 0))) != 0)
                    {
                        Update_IsPlaying(obj.IsPlaying, phase);
                        Update_IsEnabled(obj.IsEnabled, phase);
                        Update_IsSelected(obj.IsSelected, phase);

                        Update_DisplayTitle(obj.DisplayTitle, phase);
                    }
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_EditInfo(obj.EditInfo, phase);
                        Update_Track(obj.Track, phase);
                    }
                }
            }
            private void Update_IsPlaying(bool obj, int phase)
            {

                if ((phase & (NOT_PHASED | DATA_CHANGED |(1 << 0))) != 0)
                {
                    if (obj180.Target as global::Microsoft.UI.Xaml.Controls.Grid != null)
                    {
                        global::LosslessExtract.Views.MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Panel_Background((obj180.Target as global::Microsoft.UI.Xaml.Controls.Grid), (global::Microsoft.UI.Xaml.Media.Brush) (LookupConverter("IsPlayingToBackgroundConverter").Convert(obj, typeof(global::Microsoft.UI.Xaml.Media.Brush), null, null)), null);
                    }
                }
            }
            private void Update_IsEnabled(bool obj, int phase)
            {

                if ((phase & (NOT_PHASED | DATA_CHANGED |(1 << 0))) != 0)
                {
                    if (obj180.Target as global::Microsoft.UI.Xaml.Controls.Grid != null)
                    {
                        global::LosslessExtract.Views.MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity((obj180.Target as global::Microsoft.UI.Xaml.Controls.Grid), (double) (LookupConverter("BoolToOpacityConverter").Convert(obj, typeof(double), null, null)));
                    }
                    global::LosslessExtract.Views.MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj181, obj);
                }
            }
            private void Update_IsSelected(bool obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED |(1 << 0))) != 0)
                {
                    global::LosslessExtract.Views.MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ToggleButton_IsChecked(obj181, obj, null);
                }
            }
            private void Update_DisplayTitle(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | DATA_CHANGED |(1 << 0))) != 0)
                {
                    global::LosslessExtract.Views.MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj182, obj, null);
                }
            }
            private void Update_EditInfo(global::LosslessExtract.Core.Models.ChapterEditInfo obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::LosslessExtract.Views.MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj182, obj, null);
                }
            }
            private void Update_Track(global::LosslessExtract.Core.Models.CDTrack obj, int phase)
            {

                if (null != obj)
                {
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_Track_FormattedDuration(obj.FormattedDuration, phase);
                    }
                }
            }
            private void Update_Track_FormattedDuration(string obj, int phase)
            {
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::LosslessExtract.Views.MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_TextBlock_Text(obj183, obj, null);
                }
            }
            private void UpdateTwoWay_181_IsChecked()
            {
                if (initialized && dataRoot != null)
                {
                    dataRoot.IsSelected = ((global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton)obj181).IsChecked.Value;
                }
            }

            [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2501")]
            [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
            private class MainView_obj180_BindingsTracking
            {
                 private global::System.WeakReference<MainView_obj180_Bindings> weakRefToBindingObj; 

                public MainView_obj180_BindingsTracking(MainView_obj180_Bindings obj)
                {
                    weakRefToBindingObj = new global::System.WeakReference<MainView_obj180_Bindings>(obj);
                }

                public MainView_obj180_Bindings TryGetBindingObject()
                {
                    MainView_obj180_Bindings bindingObject = null;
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
                    MainView_obj180_Bindings bindings;
                    bindings = TryGetBindingObject();
                    if (null != bindings)
                    {
                    global::LosslessExtract.Core.Models.CDTrackDisplayItem obj = sender as global::LosslessExtract.Core.Models.CDTrackDisplayItem;
                                        if (string.IsNullOrEmpty(e.PropertyName))
                    {
                        if (obj != null)
                        {

                            bindings.Update_IsPlaying(obj.IsPlaying, DATA_CHANGED);
                            bindings.Update_IsEnabled(obj.IsEnabled, DATA_CHANGED);
                            bindings.Update_IsSelected(obj.IsSelected, DATA_CHANGED);
                            bindings.Update_DisplayTitle(obj.DisplayTitle, DATA_CHANGED);
                        }
                    }
                    else
                    {
                        switch(e.PropertyName)
                        {
                            case "IsPlaying":
                                if (obj != null)
                                {
                                    bindings.Update_IsPlaying(obj.IsPlaying, DATA_CHANGED);
                                }
                                break;
                            case "IsEnabled":
                                if (obj != null)
                                {
                                    bindings.Update_IsEnabled(obj.IsEnabled, DATA_CHANGED);
                                }
                                break;
                            case "IsSelected":
                                if (obj != null)
                                {
                                    bindings.Update_IsSelected(obj.IsSelected, DATA_CHANGED);
                                }
                                break;
                            case "DisplayTitle":
                                if (obj != null)
                                {
                                    bindings.Update_DisplayTitle(obj.DisplayTitle, DATA_CHANGED);
                                }
                                break;
                            default:
                                break;
                        }
                    }
                    }
                }

                public void UpdateChildListeners_(global::LosslessExtract.Core.Models.CDTrackDisplayItem obj)
                {
                    MainView_obj180_Bindings bindings = TryGetBindingObject();
                    if (bindings != null)
                    {
                        
                        // Remove and set PropertyChanged handler to data root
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
public void RegisterTwoWayListener_181(global::Microsoft.UI.Xaml.Controls.CheckBox sourceObject)
                {
                    sourceObject.RegisterPropertyChangedCallback(
                           global::Microsoft.UI.Xaml.Controls.Primitives.ToggleButton.IsCheckedProperty, 
                                 (global::Microsoft.UI.Xaml.DependencyObject sender, global::Microsoft.UI.Xaml.DependencyProperty prop) =>
                           {
                               MainView_obj180_Bindings bindings = TryGetBindingObject();
                               if (bindings != null)
                               {
                                   bindings.UpdateTwoWay_181_IsChecked();
                               }
                        });
                }
            };
        }

        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.UI.Xaml.Markup.Compiler"," 3.0.0.2501")]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
        [global::WinRT.WinRTRuntimeClassNameAttribute("Microsoft.UI.Xaml.IDataTemplateExtension")]
        [global::WinRT.WinRTExposedTypeAttribute(typeof(global::WinRT.LosslessExtractVtableClasses.LosslessExtract_Views_MainView_MainView_obj138_BindingsWinRTTypeDetails))]
        private partial class MainView_obj196_Bindings: global::Microsoft.UI.Xaml.IDataTemplateExtension, global::Microsoft.UI.Xaml.Markup.IDataTemplateComponent, global::Microsoft.UI.Xaml.Markup.IComponentConnector, IMainView_Bindings
        {
            private global::LosslessExtract.Core.Models.ChapterDisplayItem dataRoot;
            private bool initialized = false;
            private const int NOT_PHASED = (int)(-2147483648);
            private const int DATA_CHANGED = (int)(0x40000000);
            private global::Microsoft.UI.Xaml.ResourceDictionary localResources;
            private global::System.WeakReference<global::Microsoft.UI.Xaml.FrameworkElement> converterLookupRoot;
            private bool removedDataContextHandler;
            private global::System.WeakReference obj196;
            private global::Microsoft.UI.Xaml.Controls.CheckBox obj197;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj198;
            private global::Microsoft.UI.Xaml.Controls.TextBlock obj199;
            private MainView_obj196_Bindings.MainView_obj196_BindingsTracking bindingsTracking; 

            public MainView_obj196_Bindings()
            {
                bindingsTracking = new MainView_obj196_Bindings.MainView_obj196_BindingsTracking(this);
            }


            public void Connect(int connectionId, object target)
            {
                switch(connectionId)
                {
                    case 196:
                        obj196 = new global::System.WeakReference(global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.Grid>(target));

                        break;
                    case 197:
                        obj197 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.CheckBox>(target);
                        bindingsTracking.RegisterTwoWayListener_197(obj197);
                        break;
                    case 198:
                        obj198 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);

                        break;
                    case 199:
                        obj199 = global::WinRT.CastExtensions.As<global::Microsoft.UI.Xaml.Controls.TextBlock>(target);

                        break;
                    default:
                        break;
                }

            }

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
                return false;
            }

            public int ProcessBindings(global::Microsoft.UI.Xaml.Controls.ContainerContentChangingEventArgs args)
            {
                int nextPhase = -1;
                ProcessBindings(args.Item, args.ItemIndex, (int)(args.Phase), out nextPhase);
                return nextPhase;
            }

            public void ResetTemplate()
            {
                Recycle();
            }

            public void ProcessBindings(object item, int itemIndex, int phase, out int nextPhase)
            {
                nextPhase = -1;
                if (phase == 0)
                {
                    nextPhase = -1;
                    SetDataRoot(item);
                    if (!removedDataContextHandler)
                    {
                        removedDataContextHandler = true;
                        var element = obj196.Target as global::Microsoft.UI.Xaml.Controls.Grid;
                        if (element != null)
                        {
                            element.DataContextChanged -= DataContextChangedHandler;
                        }
                    }
                    initialized = true;
                }

                Update_(global::WinRT.CastExtensions.As<global::LosslessExtract.Core.Models.ChapterDisplayItem>(item), 1 << (int)phase);
            }


            public void Recycle()
            {
                bindingsTracking.ReleaseAllListeners();
            }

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
                    dataRoot = global::WinRT.CastExtensions.As<global::LosslessExtract.Core.Models.ChapterDisplayItem>(newDataRoot);

                    return true;
                }

                return false;
            }

            public void SetConverterLookupRoot(global::Microsoft.UI.Xaml.FrameworkElement rootElement)
            {
                converterLookupRoot = new global::System.WeakReference<global::Microsoft.UI.Xaml.FrameworkElement>(rootElement);
            }

            public global::Microsoft.UI.Xaml.Data.IValueConverter LookupConverter(string key)
            {
                if (localResources == null)
                {
                    converterLookupRoot.TryGetTarget(out global::Microsoft.UI.Xaml.FrameworkElement rootElement);
                    localResources = rootElement.Resources;
                    converterLookupRoot = null;
                }

                 return (global::Microsoft.UI.Xaml.Data.IValueConverter)(localResources.ContainsKey(key) ? localResources[key] : global::Microsoft.UI.Xaml.Application.Current.Resources[key]);

            }

            // Update methods for each path node used in binding steps.
            private void Update_(global::LosslessExtract.Core.Models.ChapterDisplayItem obj, int phase)
            {
                bindingsTracking.UpdateChildListeners_(obj);
                if (null != obj)
                {
                    if ((phase & (NOT_PHASED | DATA_CHANGED |(1 << 0))) != 0)
                    {
                        Update_IsPlaying(obj.IsPlaying, phase);
                        Update_IsEnabled(obj.IsEnabled, phase);
                        Update_IsSelected(obj.IsSelected, phase);
                        Update_DisplayName(obj.DisplayName, phase);
                    }
                    if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                    {
                        Update_EditInfo(obj.EditInfo, phase);
                        Update_FormattedDuration(obj.FormattedDuration, phase);
                    }
                }
                if ((phase & (NOT_PHASED | (1 << 0))) != 0)
                {
                    global::LosslessExtract.Views.MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj197, obj, null);
                }
            }
            private void Update_IsPlaying(bool obj, int phase)
            {

                if ((phase & (NOT_PHASED | DATA_CHANGED |(1 << 0))) != 0)
                {
                    if (obj196.Target as global::Microsoft.UI.Xaml.Controls.Grid != null)
                    {
                        global::LosslessExtract.Views.MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Panel_Background((obj196.Target as global::Microsoft.UI.Xaml.Controls.Grid), (global::Microsoft.UI.Xaml.Media.Brush) (LookupConverter("IsPlayingToBackgroundConverter").Convert(obj, typeof(global::Microsoft.UI.Xaml.Media.Brush), null, null)), null);
                    }
                }
            }
            private void Update_IsEnabled(bool obj, int phase)
            {

                if ((phase & (NOT_PHASED | DATA_CHANGED |(1 << 0))) != 0)
                {
                    if (obj196.Target as global::Microsoft.UI.Xaml.Controls.Grid != null)
                    {
                        global::LosslessExtract.Views.MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity((obj196.Target as global::Microsoft.UI.Xaml.Controls.Grid), (double) (LookupConverter("BoolToOpacityConverter").Convert(obj, typeof(double), null, null)));
                    }
                    global::LosslessExtract.Views.MainView.XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj197, obj);
                }
            }
        }

    }
}
