using Lanmedor.Core.Domain;

namespace Lanmedor.Core.Routing;
