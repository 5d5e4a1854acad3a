namespace SelmeNex.AppForms.Eto
{
    using global::Eto.Drawing;
    using global::Eto.Forms;

    using SelmeNex.Domain.Interfaces;
    using SelmeNex.Domain.Services.Application;

    using System.Reactive;
}
