/*
 * Picks the project update service by trying factories in order: the package-based MVC5 service
 * first, then the default one. The first service whose IsValid is true is returned; if none is
 * valid, a plain Exception is thrown.
 */
using System;
using System.Collections.Generic;

namespace ASPxDemosUpdater {
    public class MvcProjectUpdater : ProjectUpdaterBase {
        protected override IProjectUpdateService CreateUpdateService() {
            foreach(Func<IProjectUpdateService> factory in UpdateServiceFactoryCreator) {
                IProjectUpdateService service = factory.Invoke();
                if(service.IsValid) {
                    return service;
                }
            }
            throw new Exception("Update service not found");
        }
        /// <summary>
        /// The order of this array decides which service wins when both report valid.
        /// </summary>
        static readonly IEnumerable<Func<IProjectUpdateService>> UpdateServiceFactoryCreator = new Func<IProjectUpdateService>[] {
            () => new NuGetMvc5UpdateService(),
            () => new DefaultProjectUpdateService()
        };
    }
}
