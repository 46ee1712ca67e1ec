using System;
using System.Threading.Tasks;

namespace CyreTro.Http
{
    /// <summary>
    /// Provides methods to customize the behavior of or extend the built in
    /// http framework. Active during the Bind method, after which no more
    /// calls should be expected.
    /// </summary>
    public interface IHttpFramework
    {
        /// <summary>
        /// Add a http handler to the framework. If the path has already been
        /// registered, the new handler will replace it.
        /// 
        /// The handler is called to handle any requests that match the given
        /// path. The path must not include a leading or trailing slash.
        /// </summary>
        void AddHttpHandler(string aPath, Func<IHttpEnvironment, Task> aHandler);
        /// <summary>
        /// Removes the http handler at the specified path.
        /// </summary>
        void RemoveHttpHandler(string aPath);
    }
}
