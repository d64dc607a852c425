// Stand-in for the WinStore.AppServices library: the app service connection runs over a named pipe.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading.Tasks;

namespace WinStore.AppServices
{
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class AppServiceAttribute : Attribute
    {
        public AppServiceAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public abstract class AppServiceComponent
    {
        public event EventHandler ConnectionFailed;

        public event EventHandler ConnectionClosed;

        /// <summary>
        /// Connects to the endpoint named by the [AppService] interface of this component and serves
        /// its calls on a background task.
        /// </summary>
        public void InitializeAppService()
        {
            var service = GetType().GetInterfaces().First(i => i.IsDefined(typeof(AppServiceAttribute)));
            var pipe = new NamedPipeClientStream(".", service.GetCustomAttribute<AppServiceAttribute>().Name, PipeDirection.InOut, PipeOptions.Asynchronous);
            try
            {
                pipe.Connect(5000);
            }
            catch (Exception)
            {
                pipe.Dispose();
                ConnectionFailed?.Invoke(this, EventArgs.Empty);
                return;
            }

            Task.Run(() => ServeAsync(service, pipe));
        }

        private async Task ServeAsync(Type service, Stream pipe)
        {
            var formatter = new BinaryFormatter();
            try
            {
                while (true)
                {
                    // A request is the method name followed by its arguments; the reply holds the
                    // result, or the exception that the method threw.
                    var request = (object[])formatter.Deserialize(pipe);
                    formatter.Serialize(pipe, new[] { await RunAsync(service.GetMethod((string)request[0]), request.Skip(1).ToArray()) });
                }
            }
            catch (Exception)
            {
                // The other end closed the connection.
            }
            finally
            {
                pipe.Dispose();
            }

            ConnectionClosed?.Invoke(this, EventArgs.Empty);
        }

        private async Task<object> RunAsync(MethodInfo method, object[] arguments)
        {
            try
            {
                var task = (Task)method.Invoke(this, arguments);
                await task;
                return method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
            }
            catch (TargetInvocationException ex)
            {
                return ex.InnerException;
            }
            catch (Exception ex)
            {
                return ex;
            }
        }
    }
}
