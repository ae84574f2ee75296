// Example of the libraries: the fiscal descriptions FiscalDescriptionService builds for a product.
using Core.Application.Products;
using Core.Domain.Products;

var service = new FiscalDescriptionService();
var icms = new IcmsTaxInfo { CstSaida = "60", Fecp = 2m };
var pisCofins = new PisCofinsTaxInfo { CstSaidaPis = "1", AliquotaSaidaPis = 1.65m, AliquotaSaidaCofins = 7.6m, NaturezaReceita = "12" };

Console.WriteLine(service.BuildIcmsDescription(icms, cbenef: "SP123"));
Console.WriteLine(service.BuildPisCofinsDescription(pisCofins));
