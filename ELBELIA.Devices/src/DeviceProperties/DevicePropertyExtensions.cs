/*
 * Fluent helpers that attach a property to a container and register it in one or more roles: data
 * source, diagnostic, info, setting or dependency. Each one checks the property, ensures it has a
 * container (Register assigns ownership and refuses a second owner), then calls the matching
 * container registration once per grouping. Each returns the property itself so calls can be
 * chained.
 */
using System;
using DorneBex.Core.Units;

namespace ELBELIA.Devices.DeviceProperties
{
    public static class DevicePropertyExtensions
    {
        /// <summary>
        /// With no parent, the property must already belong to a container, or an ArgumentException
        /// is thrown.
        /// </summary>
        public static DeviceProperty AsDataSource(this DeviceProperty deviceProperty)
        {
            return deviceProperty.AsDataSource(null);
        }

        public static T AsDataSource<T>(this T deviceProperty, IComponentContainer parent = null) where T : DeviceProperty
        {
            if (deviceProperty == null)
            {
                throw new ArgumentNullException("deviceProperty");
            }

            // Register does nothing for a null parent, so the container check that follows is the
            // real precondition.
            deviceProperty.Register(parent);
            if (deviceProperty.Container == null)
            {
                throw new ArgumentException(Properties.Resource.DevicePropertyExtensions_AsDataSource_The_property_has_not_been_registered_with_a_container_, "deviceProperty");
            }

            deviceProperty.Container.RegisterDataSource(deviceProperty);

            return deviceProperty;
        }

        /// <summary>
        /// Makes deviceProperty a dependency of dependentProperty. An unowned property is first
        /// registered with the dependent's container, when there is one.
        /// </summary>
        public static T AsDependency<T>(this T deviceProperty, DeviceProperty dependentProperty) where T : DeviceProperty
        {
            if (deviceProperty == null)
            {
                throw new ArgumentNullException("deviceProperty");
            }

            if (dependentProperty == null)
            {
                throw new ArgumentNullException("dependentProperty");
            }

            if (deviceProperty.Container == null)
            {
                dependentProperty.Container?.RegisterProperty(deviceProperty);
            }

            // Throws InvalidOperationException when a dependency with the same name is already
            // registered.
            dependentProperty.RegisterDependency(deviceProperty);

            return deviceProperty;
        }

        public static DeviceProperty AsDiagnostic(this DeviceProperty deviceProperty, params DevicePropertyGrouping[] groupings)
        {
            // The null first argument picks the overload that takes a ComponentContainer parent
            // and a poller.
            return deviceProperty.AsDiagnostic(null, (IDevicePropertyPoller)null, groupings);
        }

        public static T AsDiagnostic<T>(this T deviceProperty, params DevicePropertyGrouping[] groupings) where T : DeviceProperty
        {
            return AsDiagnostic(deviceProperty, (ComponentContainer)null, (IDevicePropertyPoller)null, groupings);
        }

        public static DeviceProperty AsDiagnostic(this DeviceProperty deviceProperty, IDevicePropertyPoller poller, params DevicePropertyGrouping[] groupings)
        {
            return deviceProperty.AsDiagnostic(null, poller, groupings);
        }

        public static T AsDiagnostic<T>(this T deviceProperty, ComponentContainer parent, params DevicePropertyGrouping[] groupings) where T : DeviceProperty
        {
            return AsDiagnostic(deviceProperty, parent, (IDevicePropertyPoller)null, groupings);
        }

        public static T AsDiagnostic<T>(this T deviceProperty, ComponentContainer parent, IDevicePropertyPoller poller, params DevicePropertyGrouping[] groupings) where T : DeviceProperty
        {
            if (deviceProperty == null)
            {
                throw new ArgumentNullException("deviceProperty");
            }

            deviceProperty.Register(parent);

            if (deviceProperty.Container == null)
            {
                throw new ArgumentException(Properties.Resource.DevicePropertyExtensions_AsDataSource_The_property_has_not_been_registered_with_a_container_, "Container");
            }
            // A null poller keeps any poller already assigned. The container registration still
            // receives the null argument.
            if (poller != null)
            {
                deviceProperty.Poller = poller;
            }
            // Registers once per grouping. With no groupings, only the ownership checks take
            // effect.
            foreach (DevicePropertyGrouping grouping in groupings)
            {
                deviceProperty.Container.RegisterDiagnostic(deviceProperty, poller, grouping);
            }

            return deviceProperty;
        }

        public static DeviceProperty AsInfo(this DeviceProperty deviceProperty, params DevicePropertyGrouping[] groupings)
        {
            return deviceProperty.AsInfo<DeviceProperty>(groupings);
        }

        public static T AsInfo<T>(this T deviceProperty, params DevicePropertyGrouping[] groupings) where T : DeviceProperty
        {
            return AsInfo(deviceProperty, null, groupings);
        }

        public static T AsInfo<T>(this T deviceProperty, IComponentContainer parent, params DevicePropertyGrouping[] groupings) where T : DeviceProperty
        {
            if (deviceProperty == null)
            {
                throw new ArgumentNullException("deviceProperty");
            }

            // Same ownership rules as AsDataSource. Info registration also happens once per
            // grouping.
            deviceProperty.Register(parent);
            if (deviceProperty.Container == null)
            {
                throw new ArgumentException(Properties.Resource.DevicePropertyExtensions_AsDataSource_The_property_has_not_been_registered_with_a_container_, "deviceProperty");
            }

            foreach (DevicePropertyGrouping grouping in groupings)
            {
                deviceProperty.Container.RegisterInfo(deviceProperty, grouping);
            }

            return deviceProperty;
        }

        public static DeviceProperty AsSetting(this DeviceProperty deviceProperty, params DevicePropertyGrouping[] groupings)
        {
            return deviceProperty.AsSetting<DeviceProperty>(groupings);
        }

        /// <summary>
        /// Does not register with any parent, so the property must already have a container.
        /// </summary>
        public static T AsSetting<T>(this T deviceProperty, params DevicePropertyGrouping[] groupings) where T : DeviceProperty
        {
            if (deviceProperty == null)
            {
                throw new ArgumentNullException("deviceProperty");
            }

            if (deviceProperty.Container == null)
            {
                throw new ArgumentException(Properties.Resource.DevicePropertyExtensions_AsDataSource_The_property_has_not_been_registered_with_a_container_, "deviceProperty");
            }

            foreach (var grouping in groupings)
            {
                deviceProperty.Container.RegisterSetting(deviceProperty, grouping);
            }

            return deviceProperty;
        }

        public static DeviceProperty AsSetting(this DeviceProperty deviceProperty, object defaultValue, params DevicePropertyGrouping[] groupings)
        {
            // A null default leaves the existing default unchanged. SetDefault never touches the
            // current Value.
            if (defaultValue != null)
            {
                deviceProperty.SetDefault(defaultValue);
            }

            return deviceProperty.AsSetting(groupings);
        }

        public static DeviceProperty AsSetting<T>(
            this ComponentContainer container,
            System.Linq.Expressions.Expression<Func<T>> exp,
            T defaultValue,
            params DevicePropertyGrouping[] groupings)
        {
            // Looks up the property from the container using the given expression, then registers
            // it as a setting with the default.
            var p = container.GetProperty(exp);

            return p.AsSetting(defaultValue, groupings);
        }


        public static T Register<T>(this T deviceProperty, IComponentContainer parent) where T : DeviceProperty
        {
            // A null parent is a no-op that keeps whatever container the property already has.
            if (parent == null)
            {
                return deviceProperty;
            }

            if (deviceProperty.Container != null)
            {
                // A property can belong to only one container. Registering again with the same
                // container is accepted silently, and any other container throws.
                if (!deviceProperty.Container.Equals(parent))
                {
                    throw new InvalidOperationException(
                        string.Format(
                            Properties.Resource.DevicePropertyExtensions_Register__0__has_been_registered_previously_with__1__and_cannot_be_registered_with__2_,
                            deviceProperty.Name,
                            deviceProperty.Container.DisplayName,
                            parent.DisplayName));
                }
            }
            else
            {
                parent.RegisterProperty(deviceProperty);
            }

            return deviceProperty;
        }

        public static void UnregisterDiagnostic<T>(this T deviceProperty, params DevicePropertyGrouping[] groupings) where T : DeviceProperty
        {
            DeviceProperty prop = deviceProperty;
            // A null property, or one with no container, is silently ignored.
            if (prop == null)
            {
                return;
            }

            prop.Container?.UnregisterDiagnostic(deviceProperty, groupings);
        }


        public static DevicePropertyIdentifier GetId(this IDeviceProperty property)
        {
            // The identifier is built from Name alone, so properties with the same name map to the
            // same id, as in the dependency-value snapshot.
            return new DevicePropertyIdentifier(property.Name);
        }

        public static DevicePropertyValueCapture CaptureValue(this IDeviceProperty property)
        {
            // Captures the value current at the moment of the call. Later sets do not change the
            // capture.
            return new DevicePropertyValueCapture(property, property.Value);
        }

        public static DevicePropertyValueCapture CaptureValue(this IDeviceProperty property, object value)
        {
            return new DevicePropertyValueCapture(property, value);
        }
    }
}
