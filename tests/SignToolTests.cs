/*
 * Tests the link between the tray client and the sign tool by reaching their non-public types
 * through reflection. The first test fills the client's parameter object, takes its ToString as
 * the single argument, parses that with the sign tool's GetParameters, and compares every
 * property. The second starts the sign tool's token server, builds a client form without running
 * its constructor, and subscribes the form's token handler. It then checks that a token change
 * made through GlobalResources shows up in the sign tool's AppConfiguration.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization;
using System.Windows.Forms;
using Bim.Common.Context;
using CysaLiaLib.Utility;
using Xunit;

namespace CysaLia.Tests
{
    /// <summary>
    /// The tray client (001) starts the sign tool (003) with its parameters encrypted into one
    /// argument, and later pushes renewed tokens to it over the remoting channel.
    /// </summary>
    public class SignToolTests
    {
        /// <summary>
        /// The members these tests reach are private or static, so every lookup uses all visibility
        /// and instance flags together.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        [Fact]
        public void ParametersWrittenByTheClientAreReadByTheSignTool()
        {
            // Passing true makes a missing type throw at once, and Activator's second argument
            // lets it use a non-public constructor.
            Type sentType = Type.GetType("CysaLia.SignToolParameters, CysaLia", true);
            object sent = Activator.CreateInstance(sentType, true);
            var values = new Hashtable
            {
                ["CurrentToken"] = "access-1", ["RefreshToken"] = "refresh-1", ["UserId"] = "u-7",
                ["TrueName"] = "张三", ["UserTel"] = "13800000000", ["RootPath"] = "/",
                ["ParentProcessId"] = 4321, ["Server"] = "http://127.0.0.1:8090",
            };
            foreach (DictionaryEntry v in values)
                sentType.GetProperty((string)v.Key).SetValue(sent, v.Value);

            // The ToString result stands in for the single encrypted command-line argument.
            BIMSignTool.SignToolParameters read = BIMSignTool.SignToolParameters.GetParameters(sent.ToString());

            foreach (DictionaryEntry v in values)
                Assert.Equal(v.Value, typeof(BIMSignTool.SignToolParameters).GetProperty((string)v.Key).GetValue(read));
        }

        [Fact]
        public void RenewedTokensReachTheSignTool()
        {
            // The sign tool's channel and the client's connection, as each program makes them; in
            // one process the server's channel also carries the client's calls.
            typeof(BIMSignTool.TokenBindingSource).Assembly.GetType("BIMSignTool.Program")
                .GetMethod("StartTokenUpdateServer", Any).Invoke(null, null);
            // The channel is kept so the finally block can unregister it, which lets a later run
            // register the "ipc" channel again.
            IChannel channel = ChannelServices.GetChannel("ipc");
            Type formType = Type.GetType("CysaLia.FormMain, CysaLia", true);
            // GetUninitializedObject builds the form without its constructor, so no window is
            // created. SuppressFinalize stops the finalizer from ever running on an object whose
            // constructor never ran.
            object form = FormatterServices.GetUninitializedObject(formType);
            GC.SuppressFinalize(form);
            // The private service field gets a remoting proxy to the URI the sign tool's server
            // exposes.
            formType.GetField("_tokenUpdateService", Any).SetValue(form,
                RemotingServices.Connect(typeof(BindingSource), "ipc://BIMDSingtool_Channel/token"));
            // The delegate is bound to this form instance and targets its private handler, just as
            // the form would subscribe itself.
            var pushTokens = (EventHandler<EventArgs>)Delegate.CreateDelegate(typeof(EventHandler<EventArgs>), form,
                formType.GetMethod("GlobalResources_TokenChanged", Any));
            GlobalResources.TokenChanged += pushTokens;
            try
            {
                GlobalResources.SetToken("access-2", "refresh-2");

                // The proxy call runs in this same process, so the sign tool's static
                // configuration can be read back directly.
                Assert.Equal("access-2", AppConfiguration.CurrentToken);
                Assert.Equal("refresh-2", AppConfiguration.RefreshToken);
            }
            finally
            {
                // Unsubscribing keeps the static event from calling this half-built form during
                // later tests.
                GlobalResources.TokenChanged -= pushTokens;
                ChannelServices.UnregisterChannel(channel);
            }
        }
    }
}
