using System.Web.Http;

namespace TorreRa
{
    /// <summary>
    /// Web API 路由配置
    /// </summary>
    public static class WebApiConfig
    {
        /// <summary>
        /// 注册特性路由（readcard/huashi/...、api/entry/workinjury）和默认路由 api/{controller}/{id}
        /// </summary>
        /// <param name="config">Web API 配置</param>
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();

            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional });
        }
    }
}
