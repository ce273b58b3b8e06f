/*
 * Runs the subscriber from the console. App settings are first copied onto the two constants
 * singletons. A Worker built from the OMS connection string then becomes the subscriber's publish
 * target, and the subscriber runs until Enter is pressed, after which it is stopped and disposed.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.Reflection;
using Business.Interface;

namespace Remote.Subscriber
{
    public static class Program
    {
        public static void Main()
        {
            foreach (string key in ConfigurationManager.AppSettings.AllKeys)
                foreach (object constants in new object[] { RemoteSubscriberConstants.Instance, BusinessConstant.Instance })
                {
                    // A key naming a public field on either object sets that field, converted to
                    // its type; other keys are ignored, and a value that will not convert throws.
                    FieldInfo field = constants.GetType().GetField(key);
                    if (field != null)
                        field.SetValue(constants, Convert.ChangeType(ConfigurationManager.AppSettings[key], field.FieldType, CultureInfo.InvariantCulture));
                }

            Worker worker = new Worker(ConfigurationManager.ConnectionStrings["OMS"].ConnectionString);
            RemoteSubscriber subscriber = new RemoteSubscriber(worker);
            ((IBridge)subscriber).Publish = worker;
            subscriber.Start();
            Console.ReadLine();
            subscriber.Stop();
            subscriber.Dispose();
        }
    }
}
