using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using LosslessExtract.Core;
using LosslessExtract.Core.Models;
using LosslessExtract.Core.Services;
using LosslessExtract.Core.Services.FlyleafLib;
using LosslessExtract.Core.Services.Preview;
using LosslessExtract.Core.Utilities;
using LosslessExtract.Disc;
using LosslessExtract.Disc.Models;
using LosslessExtract.Disc.Models.SACD.Structs;
using LosslessExtract.Disc.Scrambling;
using LosslessExtract.Disc.Utilities;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.FileSystem;
using WinRT;

namespace LosslessExtract.Views;

public sealed partial class MainView : UserControl, IVideoFrameSink, IComponentConnector
{
	/// <summary>
	/// Compiled x:Bind data template binding class for <see cref="T:LosslessExtract.Core.Models.MediaFile" /> items
	/// of the file list. Each ProcessBindings call applies phased x:Bind updates for the visible
	/// file-list item. Recycle releases child binding listeners when the container is recycled.
	/// </summary>
	private partial class MainView_obj113_Bindings : IDataTemplateExtension, IDataTemplateComponent, IComponentConnector, IMainView_Bindings
	{
		/// <summary>
		/// Components can be connected in phases. An x:Bind-generated
		/// implementation will handle connecting all the bindings in the
		/// designated phase, reserving phase 0 for initial component construction.
		/// The implementation provides a uniform calling convention the consumer
		/// may use without needing reflection.
		/// </summary>
		/// <param name="connectionId">Identifier mapping the call to the correct phase.</param>
		/// <param name="target">Instance of the element in the visual tree being connected</param>
		public void Connect(int connectionId, object target)
		{
			switch (connectionId)
			{
			case 113:
				obj113 = new WeakReference((StackPanel)target);
				break;
			case 114:
				obj114 = (StackPanel)target;
				break;
			case 115:
				obj115 = (StackPanel)target;
				break;
			case 116:
				obj116 = (StackPanel)target;
				break;
			case 117:
				obj117 = (StackPanel)target;
				break;
			case 118:
				obj118 = (StackPanel)target;
				break;
			case 119:
				obj119 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
				break;
			case 120:
				obj120 = (TextBlock)target;
				break;
			case 121:
				obj121 = (StackPanel)target;
				break;
			case 122:
				obj122 = (StackPanel)target;
				break;
			case 123:
				obj123 = (StackPanel)target;
				break;
			case 124:
				obj124 = (TextBlock)target;
				break;
			case 125:
				obj125 = (ProgressBar)target;
				break;
			case 126:
				obj126 = (TextBlock)target;
				break;
			case 127:
				obj127 = (global::Microsoft.UI.Xaml.Controls.Image)target;
				break;
			case 128:
				obj128 = (FontIcon)target;
				break;
			case 129:
				obj129 = (TextBlock)target;
				break;
			case 130:
				obj130 = (TextBlock)target;
				break;
			case 131:
				obj131 = (ProgressBar)target;
				break;
			case 132:
				obj132 = (TextBlock)target;
				break;
			case 133:
				obj133 = (global::Microsoft.UI.Xaml.Controls.Image)target;
				break;
			case 134:
				obj134 = (FontIcon)target;
				break;
			case 135:
				obj135 = (TextBlock)target;
				break;
			case 136:
				obj136 = (ComboBox)target;
				break;
			case 141:
				obj141 = (RadioButton)target;
				break;
			case 142:
				obj142 = (RadioButton)target;
				break;
			case 143:
				obj143 = (Button)target;
				break;
			case 144:
				obj144 = (BitmapIcon)target;
				break;
			case 145:
				obj145 = (BitmapIcon)target;
				break;
			case 146:
				obj146 = (StackPanel)target;
				break;
			case 147:
				obj147 = (StackPanel)target;
				break;
			case 148:
				obj148 = (StackPanel)target;
				break;
			case 149:
				obj149 = (Button)target;
				break;
			case 150:
				obj150 = (Button)target;
				break;
			case 151:
				obj151 = (CheckBox)target;
				break;
			case 152:
				obj152 = (CheckBox)target;
				bindingsTracking.RegisterTwoWayListener_152(obj152);
				break;
			case 153:
				obj153 = (ItemsRepeater)target;
				break;
			case 176:
				obj176 = (ItemsRepeater)target;
				break;
			case 177:
				obj177 = (Button)target;
				break;
			case 178:
				obj178 = (Button)target;
				break;
			case 185:
				obj185 = (ComboBox)target;
				break;
			case 186:
				obj186 = (TextBlock)target;
				break;
			case 187:
				obj187 = (TextBlock)target;
				break;
			case 188:
				obj188 = (TextBlock)target;
				break;
			case 189:
				obj189 = (Border)target;
				break;
			case 190:
				obj190 = (ItemsRepeater)target;
				break;
			case 220:
				obj220 = (StackPanel)target;
				break;
			case 221:
				obj221 = (StackPanel)target;
				break;
			case 222:
				obj222 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
				break;
			case 223:
				obj223 = (ItemsRepeater)target;
				break;
			case 232:
				obj232 = (ComboBox)target;
				break;
			case 233:
				obj233 = (TextBlock)target;
				break;
			case 234:
				obj234 = (TextBlock)target;
				break;
			case 235:
				obj235 = (Button)target;
				break;
			case 236:
				obj236 = (global::Microsoft.UI.Xaml.Documents.Run)target;
				break;
			case 237:
				obj237 = (FontIcon)target;
				break;
			case 238:
				obj238 = (global::Microsoft.UI.Xaml.Controls.Grid)target;
				break;
			case 239:
				obj239 = (ItemsRepeater)target;
				break;
			case 248:
				obj248 = (ComboBox)target;
				break;
			case 249:
				obj249 = (TextBlock)target;
				break;
			case 250:
				obj250 = (Button)target;
				break;
			case 251:
				obj251 = (global::Microsoft.UI.Xaml.Documents.Run)target;
				break;
			case 252:
				obj252 = (FontIcon)target;
				break;
			case 253:
				obj253 = (MenuFlyoutItem)target;
				break;
			case 254:
				obj254 = (Button)target;
				break;
			case 255:
				obj255 = (global::Microsoft.UI.Xaml.Controls.Image)target;
				break;
			case 256:
				obj256 = (global::Microsoft.UI.Xaml.Controls.Image)target;
				break;
			case 257:
				obj257 = (global::Microsoft.UI.Xaml.Controls.ProgressRing)target;
				break;
			case 258:
				obj258 = (Button)target;
				break;
			case 259:
				obj259 = (Button)target;
				break;
			case 260:
				obj260 = (TextBlock)target;
				break;
			case 261:
				obj261 = (TextBlock)target;
				break;
			case 262:
				obj262 = (TextBlock)target;
				break;
			case 263:
				obj263 = (TextBlock)target;
				break;
			case 264:
				obj264 = (Border)target;
				break;
			case 265:
				obj265 = (Border)target;
				break;
			case 266:
				obj266 = (Border)target;
				break;
			case 267:
				obj267 = (TextBlock)target;
				break;
			case 268:
				obj268 = (TextBlock)target;
				break;
			case 269:
				obj269 = (global::Microsoft.UI.Xaml.Documents.Run)target;
				break;
			case 270:
				obj270 = (global::Microsoft.UI.Xaml.Documents.Run)target;
				break;
			case 271:
				obj271 = (TextBlock)target;
				break;
			case 272:
				obj272 = (Button)target;
				break;
			case 273:
				obj273 = (Button)target;
				break;
			case 274:
				obj274 = (Button)target;
				break;
			case 275:
				obj275 = (Border)target;
				break;
			case 276:
				obj276 = (global::Microsoft.UI.Xaml.Controls.Image)target;
				break;
			case 277:
				obj277 = (FontIcon)target;
				break;
			}
		}

		/// <summary>
		/// Retrieves via a lookup a binding connector for a given
		/// element by connectionId and target item.
		/// </summary>
		/// <param name="connectionId">Identifier mapping the call to the correct phase.</param>
		/// <param name="target">Instance of the element in the visual tree</param>
		/// <returns>
		/// return IComponentConnector for the matching sub component found
		/// or null if none found
		/// </returns>
		[GeneratedCode("Microsoft.UI.Xaml.Markup.Compiler", " 3.0.0.2501")]
		[DebuggerNonUserCode]
		public IComponentConnector GetBindingConnector(int connectionId, object target)
		{
			return null;
		}

		/// <summary>
		/// Instance data handler to capture and update when the datacontext
		/// for this data template container has changed
		/// </summary>
		/// <param name="sender">The visual tree FrameworkElement being updated</param>
		/// <param name="args">Event arguments of type DataContextChangedEventArgs</param>
		public void DataContextChangedHandler(FrameworkElement sender, DataContextChangedEventArgs args)
		{
			if (SetDataRoot(args.NewValue))
			{
				Update();
			}
		}

		/// <summary>Runs the phased bindings for a container content change and returns the next phase.</summary>
		public int ProcessBindings(ContainerContentChangingEventArgs args)
		{
			int nextPhase = -1;
			ProcessBindings(args.Item, args.ItemIndex, (int)args.Phase, out nextPhase);
			return nextPhase;
		}

		/// <summary>Recycle bindings before ItemTemplate reset</summary>
		public void ResetTemplate()
		{
			Recycle();
		}

		/// <summary>
		/// Core x:Bind pass for file-list items. On the first phase for a container,
		/// captures the bound <c>MediaFile</c> data root and detaches the data context handler.
		/// Then applies the bindings for the requested phase.
		/// </summary>
		/// <param name="item">Item for which to update the binding.</param>
		/// <param name="itemIndex">An index that is mapped to the parameter of ContainerContentChanging.</param>
		/// <param name="phase">Zero-based ordinal for this pass.</param>
		/// <param name="nextPhase">
		/// Returns the next phase that is expected to be completed.
		/// -1 to process all properties.
		/// </param>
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
					StackPanel stackPanel = obj113.Target as StackPanel;
					if (stackPanel != null)
					{
						stackPanel.DataContextChanged -= new TypedEventHandler<FrameworkElement, DataContextChangedEventArgs>(DataContextChangedHandler);
					}
				}
				initialized = true;
			}
			Update_((MediaFile)item, 1 << phase);
		}

		/// <summary>Each UIElement which is part of a repeater can be recycled, causing de-registration of bindings-based events.</summary>
		public void Recycle()
		{
			bindingsTracking.ReleaseAllListeners();
		}

		/// <summary>
		/// Initial binding pass which will be based on Update after ContainerContentChanging calls the generated DataTemplate's ProcessBindings
		/// </summary>
		public void Initialize()
		{
			if (!initialized)
			{
				Update();
			}
		}

		/// <summary>
		/// Update all of the bindings based on initial Bindings.Update or current information in ProcessBindings,
		/// typically when TwoWay sources are updated and the Bindings needs to reflect changes in the data.
		/// </summary>
		public void Update()
		{
			Update_(dataRoot, NOT_PHASED);
			initialized = true;
		}

		/// <summary>
		/// Stop tracking updates
		/// </summary>
		public void StopTracking()
		{
			bindingsTracking.ReleaseAllListeners();
			initialized = false;
		}

		/// <summary>
		/// This template has no unloadable elements, so any call is rejected.
		/// </summary>
		public void DisconnectUnloadedObject(int connectionId)
		{
			throw new ArgumentException("No unloadable elements to disconnect.");
		}

		/// <summary>
		/// Releases the current listeners and stores the new data root.
		/// </summary>
		/// <param name="newDataRoot">The new instance of the data root. This can be null to clear out the data cache.</param>
		/// <returns>True indicating the instance was non-null</returns>
		public bool SetDataRoot(object newDataRoot)
		{
			bindingsTracking.ReleaseAllListeners();
			if (newDataRoot != null)
			{
				dataRoot = (MediaFile)newDataRoot;
				return true;
			}
			return false;
		}

		/// <summary>
		/// Looks up the resource reference for converters used in bindings
		/// </summary>
		/// <param name="rootElement">Target element from which to start looking up the tree, generally the element containing this instance.</param>
		public void SetConverterLookupRoot(FrameworkElement rootElement)
		{
			converterLookupRoot = new WeakReference<FrameworkElement>(rootElement);
		}

		/// <summary>
		/// Retrieves matching converter from the resources list.
		/// The local resources of the lookup root are cached on the first call;
		/// keys not found there are taken from the application resources.
		/// </summary>
		/// <param name="key">Item key to look up in resources</param>
		/// <returns>An instance of converter</returns>
		public IValueConverter LookupConverter(string key)
		{
			if (localResources == null)
			{
				converterLookupRoot.TryGetTarget(out var target);
				localResources = target!.Resources;
				converterLookupRoot = null;
			}
			return (IValueConverter)((!localResources.ContainsKey(key)) ? ((object)Application.Current.Resources[key]) : ((object)localResources[key]));
		}

		private void Update_(MediaFile obj, int phase)
		{
			bindingsTracking.UpdateChildListeners_(obj);
			if (obj != null)
			{
				if ((phase & 0xC0000001) != 0)
				{
					Update_IsExpanded(obj.IsExpanded, phase);
					Update_IsSACD(obj.IsSACD, phase);
					Update_ShowsTitleTree(obj.ShowsTitleTree, phase);
					Update_IsAudioCD(obj.IsAudioCD, phase);
					Update_IsGenericMedia(obj.IsGenericMedia, phase);
					Update_SacdHasPcmArea(obj.SacdHasPcmArea, phase);
					Update_TruePeakReadout2CH(obj.TruePeakReadout2CH, phase);
					Update_TruePeakReadout6CH(obj.TruePeakReadout6CH, phase);
					Update_HasTwoTruePeakReadouts(obj.HasTwoTruePeakReadouts, phase);
				}
				if ((phase & 0x80000001u) != 0)
				{
					Update_Name(obj.Name, phase);
				}
				if ((phase & 0xC0000001) != 0)
				{
					Update_ShowsDiscMenuButton(obj.ShowsDiscMenuButton, phase);
					Update_IsDiscMenuUp(obj.IsDiscMenuUp, phase);
					Update_CanGapless(obj.CanGapless, phase);
					Update_IsGapless(obj.IsGapless, phase);
					Update_ShowsBackupButton(obj.ShowsBackupButton, phase);
					Update_StreamDisplayItems(obj.StreamDisplayItems, phase);
					Update_CDTrackDisplayItems(obj.CDTrackDisplayItems, phase);
					Update_AvailableFormatNames(obj.AvailableFormatNames, phase);
					Update_SelectedFormatIndex(obj.SelectedFormatIndex, phase);
					Update_CdArtist(obj.CdArtist, phase);
					Update_CdAlbumTitle(obj.CdAlbumTitle, phase);
					Update_CdIsHDCD(obj.CdIsHDCD, phase);
					Update_TitleDisplayItems(obj.TitleDisplayItems, phase);
					Update_Has2CHArea(obj.Has2CHArea, phase);
					Update_Has6CHArea(obj.Has6CHArea, phase);
					Update_SACDTrackDisplayItems6CH(obj.SACDTrackDisplayItems6CH, phase);
					Update_Is6CHExpanded(obj.Is6CHExpanded, phase);
					Update_MultichannelAreaLabel(obj.MultichannelAreaLabel, phase);
					Update_FirstStream6CH(obj.FirstStream6CH, phase);
					Update_ShowsUpsampledBadge6CH(obj.ShowsUpsampledBadge6CH, phase);
					Update_SACDTrackDisplayItems2CH(obj.SACDTrackDisplayItems2CH, phase);
					Update_Is2CHExpanded(obj.Is2CHExpanded, phase);
					Update_FirstStream2CH(obj.FirstStream2CH, phase);
					Update_ShowsUpsampledBadge2CH(obj.ShowsUpsampledBadge2CH, phase);
					Update_IsAudioTS(obj.IsAudioTS, phase);
					Update_FileIconPath(obj.FileIconPath, phase);
					Update_ShowCompletionCheckmark(obj.ShowCompletionCheckmark, phase);
					Update_IsBusy(obj.IsBusy, phase);
					Update_IsEjectableDisc(obj.IsEjectableDisc, phase);
					Update_AnalysisError(obj.AnalysisError, phase);
					Update_FileExtension(obj.FileExtension, phase);
					Update_FileSizeString(obj.FileSizeString, phase);
					Update_HasSelectedItems(obj.HasSelectedItems, phase);
					Update_ShowsAccurateRipBadge(obj.ShowsAccurateRipBadge, phase);
					Update_AccurateRipToolTip(obj.AccurateRipToolTip, phase);
					Update_SelectedExtractableCount(obj.SelectedExtractableCount, phase);
					Update_TotalExtractableCount(obj.TotalExtractableCount, phase);
					Update_DisplayName(obj.DisplayName, phase);
					Update_HasSavedAlbumTags(obj.HasSavedAlbumTags, phase);
					Update_HasSavedArtwork(obj.HasSavedArtwork, phase);
					Update_SavedArtworkBytes(obj.SavedArtworkBytes, phase);
				}
			}
			else
			{
				if ((phase & 0xC0000001) != 0)
				{
					UpdateFallback_CdArtist(phase);
				}
				if ((phase & 0xC0000001) != 0)
				{
					UpdateFallback_CdAlbumTitle(phase);
				}
				if ((phase & 0xC0000001) != 0)
				{
					UpdateFallback_FirstStream6CH(phase);
				}
				if ((phase & 0xC0000001) != 0)
				{
					UpdateFallback_FirstStream2CH(phase);
				}
			}
			if ((phase & 0x80000001u) != 0)
			{
				XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj143, obj, null);
				XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Primitives_ButtonBase_CommandParameter(obj149, obj, null);
				XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj150, obj, null);
				XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj177, obj, null);
				XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj178, obj, null);
				XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj186, obj, null);
				XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj188, obj, null);
				XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj222, obj, null);
				XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj238, obj, null);
				XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj253, obj, null);
				XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj254, obj, null);
				XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj258, obj, null);
				XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj259, obj, null);
				XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj272, obj, null);
				XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj273, obj, null);
				XamlBindingSetters.Set_Microsoft_UI_Xaml_FrameworkElement_Tag(obj274, obj, null);
			}
		}

		private void Update_IsExpanded(bool obj, int phase)
		{
			if ((phase & 0xC0000001) != 0)
			{
				Update_IsExpanded_Cast_IsExpanded_To_Visibility(obj ? Visibility.Visible : Visibility.Collapsed, phase);
			}
			if ((phase & 0xC0000001) != 0)
			{
				XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_FontIcon_Glyph(obj277, (string)LookupConverter("ChevronConverter").Convert(obj, typeof(string), null!, null!), null);
			}
		}

		private void Update_IsExpanded_Cast_IsExpanded_To_Visibility(Visibility obj, int phase)
		{
			if ((phase & 0xC0000001) != 0)
			{
				XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj114, obj);
			}
		}

		private void Update_IsSACD(bool obj, int phase)
		{
			if ((phase & 0xC0000001) != 0)
			{
				Update_IsSACD_Cast_IsSACD_To_Visibility(obj ? Visibility.Visible : Visibility.Collapsed, phase);
			}
			if ((phase & 0xC0000001) != 0)
			{
				XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj119, (Visibility)LookupConverter("BoolToVisibilityConverter").Convert(obj, typeof(Visibility), null!, null!));
			}
		}

		private void Update_IsSACD_Cast_IsSACD_To_Visibility(Visibility obj, int phase)
		{
			if ((phase & 0xC0000001) != 0)
			{
				XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj115, obj);
			}
		}

		private void Update_ShowsTitleTree(bool obj, int phase)
		{
			if ((phase & 0xC0000001) != 0)
			{
				Update_ShowsTitleTree_Cast_ShowsTitleTree_To_Visibility(obj ? Visibility.Visible : Visibility.Collapsed, phase);
			}
		}

		private void Update_ShowsTitleTree_Cast_ShowsTitleTree_To_Visibility(Visibility obj, int phase)
		{
			if ((phase & 0xC0000001) != 0)
			{
				XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj116, obj);
			}
		}

		private void Update_IsAudioCD(bool obj, int phase)
		{
			if ((phase & 0xC0000001) != 0)
			{
				XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj117, (Visibility)LookupConverter("BoolToVisibilityConverter").Convert(obj, typeof(Visibility), null!, null!));
			}
		}

		private void Update_IsGenericMedia(bool obj, int phase)
		{
			if ((phase & 0xC0000001) != 0)
			{
				XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Visibility(obj118, (Visibility)LookupConverter("BoolToVisibilityConverter").Convert(obj, typeof(Visibility), null!, null!));
			}
		}

		private void Update_SacdHasPcmArea(bool obj, int phase)
		{
			if ((phase & 0xC0000001) != 0)
			{
				XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity(obj120, (double)LookupConverter("BoolToOpacityConverter").Convert(obj, typeof(double), null!, null!));
				XamlBindingSetters.Set_Microsoft_UI_Xaml_UIElement_Opacity(obj121, (double)LookupConverter("BoolToOpacityConverter").Convert(obj, typeof(double), null!, null!));
				XamlBindingSetters.Set_Microsoft_UI_Xaml_Controls_Control_IsEnabled(obj136, obj);
			}
		}
	}
}
