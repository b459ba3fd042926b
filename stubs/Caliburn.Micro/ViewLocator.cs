// Stand-in for Caliburn.Micro 3 (not served): finds the view of a view model and binds the view's
// named elements to the view model's members by name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using OxyPlot.Wpf;

namespace Caliburn.Micro
{
    public static class ViewLocator
    {
        /// <summary>
        /// X.ViewModels.FooViewModel gets X.Views.FooView, taken from IoC, bound to the model.
        /// </summary>
        public static UIElement LocateForModel(object model)
        {
            var modelType = model.GetType();
            var viewName = modelType.FullName.Replace(".ViewModels.", ".Views.");
            viewName = viewName.Substring(0, viewName.Length - "Model".Length);
            // A missing view throws in this stub, unlike Caliburn.Micro, which returns a TextBlock
            // saying it cannot find the view.
            var viewType = modelType.Assembly.GetType(viewName)
                ?? throw new InvalidOperationException("No view found for " + modelType.FullName);
            // Each call builds a new view, unlike Caliburn.Micro, which first reuses a view
            // already attached to a view-aware model such as a Screen.
            var view = (FrameworkElement)IoC.GetInstance(viewType, null);
            ViewModelBinder.Bind(model, view);
            return view;
        }
    }

    public static class ViewModelBinder
    {
        public static void Bind(object model, FrameworkElement view)
        {
            view.DataContext = model;
            if (model is Screen screen)
            {
                RoutedEventHandler loaded = null;
                loaded = (s, e) =>
                {
                    view.Loaded -= loaded;
                    screen.ViewLoaded(view);
                };
                view.Loaded += loaded;
            }

            // Collected before binding, so views shown by ContentControls keep their own names.
            foreach (var element in NamedElements(view).ToList())
            {
                BindElement(model, model.GetType(), element.Name, element);
            }
        }

        private static IEnumerable<FrameworkElement> NamedElements(DependencyObject parent)
        {
            foreach (var child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            {
                if (child is FrameworkElement element && element.Name.Length > 0)
                {
                    yield return element;
                }

                foreach (var named in NamedElements(child))
                {
                    yield return named;
                }
            }
        }

        private static void BindElement(object model, Type modelType, string name, FrameworkElement element)
        {
            var method = modelType.GetMethod(name, BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
            if (element is ButtonBase button && method != null)
            {
                // A button named like a method calls it, enabled by the Can<Name> guard.
                button.Click += (s, e) => method.Invoke(model, null);
                if (modelType.GetProperty("Can" + name) != null)
                {
                    SetBinding(element, UIElement.IsEnabledProperty, "Can" + name, BindingMode.OneWay);
                }

                return;
            }

            var property = modelType.GetProperty(name);
            if (property == null)
            {
                return;
            }

            var mode = property.CanWrite && property.GetSetMethod() != null ? BindingMode.TwoWay : BindingMode.OneWay;
            switch (element)
            {
                case TextBox _:
                    SetBinding(element, TextBox.TextProperty, name, mode);
                    break;
                case TextBlock _:
                    SetBinding(element, TextBlock.TextProperty, name, BindingMode.OneWay);
                    break;
                case ToggleButton _:
                    SetBinding(element, ToggleButton.IsCheckedProperty, name, mode);
                    break;
                case Selector _:
                    SetBinding(element, ItemsControl.ItemsSourceProperty, name, BindingMode.OneWay);
                    var selected = "Selected" + name.TrimEnd('s');
                    if (modelType.GetProperty(selected) != null)
                    {
                        SetBinding(element, Selector.SelectedItemProperty, selected, BindingMode.TwoWay);
                    }

                    break;
                case ItemsControl _:
                    SetBinding(element, ItemsControl.ItemsSourceProperty, name, BindingMode.OneWay);
                    break;
                case Image _:
                    SetBinding(element, Image.SourceProperty, name, BindingMode.OneWay);
                    break;
                case PlotView _:
                    SetBinding(element, PlotView.ModelProperty, name, BindingMode.OneWay);
                    break;
                case RangeBase _:
                    SetBinding(element, RangeBase.ValueProperty, name, mode);
                    break;
                case ContentControl _:
                    SetBinding(element, View.ModelProperty, name, BindingMode.OneWay);
                    break;
            }
        }

        /// <summary>
        /// A binding written in the view's XAML wins over the name convention.
        /// </summary>
        private static void SetBinding(FrameworkElement element, DependencyProperty property, string path, BindingMode mode)
        {
            if (BindingOperations.GetBindingBase(element, property) == null)
            {
                element.SetBinding(property, new Binding(path)
                {
                    Mode = mode,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
            }
        }
    }

    /// <summary>
    /// View.Model on a ContentControl shows the view of the view model it is set to.
    /// </summary>
    public static class View
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.RegisterAttached(
            "Model", typeof(object), typeof(View), new PropertyMetadata(null, OnModelChanged));

        public static object GetModel(DependencyObject d)
        {
            return d.GetValue(ModelProperty);
        }

        public static void SetModel(DependencyObject d, object value)
        {
            d.SetValue(ModelProperty, value);
        }

        private static void OnModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ContentControl)d).Content = e.NewValue == null ? null : ViewLocator.LocateForModel(e.NewValue);
        }
    }
}
