/*
 * Creates the main window's news overlay and onboarding overlay, each through a static builder
 * that takes a service provider and returns the finished control. Both builders follow the same
 * sequence: create a context, create the control, open its initialization, register it as the
 * current parent, bind its IsVisible to a one-step compiled path read through change
 * notifications, then pop the parent and close initialization. They differ only in the control
 * type and in the helper that supplies the bound property.
 */
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace TalriRia.Views
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Its builders are static and keep no state between calls, because each call gets a fresh
        /// context from CreateContext.
        /// </summary>
        private class XamlClosure_13
        {
            /// <summary>
            /// Returns the news overlay typed as object, so callers must cast it to
            /// WidgetNewsOverlay to use it as that type.
            /// </summary>
            public static object Build_12(global::System.IServiceProvider provider)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::TalriRia.Views.MainWindow> rootContext = CreateContext(provider);
                // Storing the new control as IntermediateRoot lets the context reach the object
                // under construction while the binding below is resolved.
                rootContext.IntermediateRoot = new global::TalriRia.Widgets.WidgetNewsOverlay();
                object result = rootContext.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(result)).BeginInit();
                global::TalriRia.Widgets.WidgetNewsOverlay typedResult = (global::TalriRia.Widgets.WidgetNewsOverlay)result;
                // Pushing the control as parent lets ProvideValue see it as the object being
                // built, and PopParent must run before EndInit so the context's parent stack stays
                // balanced.
                rootContext.PushParent(typedResult);
                object parent0 = result;
                global::TalriRia.Widgets.WidgetNewsOverlay target0 = typedResult;
                Avalonia.StyledProperty<bool> property0 = global::Avalonia.Visual.IsVisibleProperty;
                // The path has one property node, taken from XamlIlHelpers.hmv(). It is read
                // through an INotifyPropertyChanged accessor, so the overlay's visibility follows
                // each change the model reports.
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.hmv(), new global::System.Func<global::System.WeakReference<global::System.Object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<global::TalriRia.Views.MainWindow> context0 = rootContext;
                // Names the target property for ProvideValue. It is reset to default right after,
                // so later resolutions on the same context do not see a stale target.
                rootContext.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension resolvedBinding0 = binding0.ProvideValue(context0);
                rootContext.ProvideTargetProperty = default;
                global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)target0, (global::Avalonia.AvaloniaProperty)property0, (global::Avalonia.Data.IBinding)resolvedBinding0);
                rootContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(parent0)).EndInit();
                // Returned only after EndInit, so the caller always receives a control whose
                // initialization is closed.
                return result;
            }
            /// <summary>
            /// Same sequence as Build_12, but it creates an OnboardingOverlay and takes its bound
            /// property from XamlIlHelpers.hmy().
            /// </summary>
            public static object Build_13(global::System.IServiceProvider provider)
            {
                CompiledAvaloniaXaml.XamlIlContext.Context<global::TalriRia.Views.MainWindow> rootContext = CreateContext(provider);
                rootContext.IntermediateRoot = new global::TalriRia.Widgets.OnboardingOverlay();
                object result = rootContext.IntermediateRoot;
                ((global::System.ComponentModel.ISupportInitialize)(result)).BeginInit();
                global::TalriRia.Widgets.OnboardingOverlay typedResult = (global::TalriRia.Widgets.OnboardingOverlay)result;
                rootContext.PushParent(typedResult);
                object parent0 = result;
                global::TalriRia.Widgets.OnboardingOverlay target0 = typedResult;
                Avalonia.StyledProperty<bool> property0 = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension binding0 = new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension(new global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.CompiledBindingPathBuilder(1).Property(CompiledAvaloniaXaml.XamlIlHelpers.hmy(), new global::System.Func<global::System.WeakReference<global::System.Object>, global::Avalonia.Data.Core.IPropertyInfo, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
                CompiledAvaloniaXaml.XamlIlContext.Context<global::TalriRia.Views.MainWindow> context0 = rootContext;
                rootContext.ProvideTargetProperty = global::Avalonia.Visual.IsVisibleProperty;
                global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindingExtension resolvedBinding0 = binding0.ProvideValue(context0);
                rootContext.ProvideTargetProperty = default;
                // Attaches the resolved binding to IsVisible, so the onboarding panel shows or
                // hides as its source property changes.
                global::Avalonia.AvaloniaObjectExtensions.Bind((global::Avalonia.AvaloniaObject)target0, (global::Avalonia.AvaloniaProperty)property0, (global::Avalonia.Data.IBinding)resolvedBinding0);
                rootContext.PopParent();
                ((global::System.ComponentModel.ISupportInitialize)(parent0)).EndInit();
                return result;
            }
        }
    }
}
