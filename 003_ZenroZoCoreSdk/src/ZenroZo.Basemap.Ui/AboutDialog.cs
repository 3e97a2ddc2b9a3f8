/*
 * Shows the basemap module's card through the SDK's AldetixAboutForm.
 */
using ZenroZo.Sdk;

namespace ZenroZo.Basemap.Ui;

/// <summary>The module's card.</summary>
internal sealed class AboutDialog : AldetixAboutForm
{
    /// <summary>
    /// The body lists the five BASEMAP commands with what each one does, and states that choosing a
    /// source, and the rights to its map data, are the user's responsibility.
    /// </summary>
    public AboutDialog()
        : base("Диспетчер карт",
            "Подложка из тайлов веб-карты, пересчитанная в систему координат чертежа и вставленная растром."
            + Environment.NewLine + Environment.NewLine
            + "BASEMAP - построить подложку" + Environment.NewLine
            + "BASEMAPUPDATE - перестроить по сохранённому заданию" + Environment.NewLine
            + "BASEMAPERASE - удалить подложку" + Environment.NewLine
            + "BASEMAPSETTINGS - настройки и каталог QMS" + Environment.NewLine
            + "BASEMAPCSDIAG - диагностика системы координат" + Environment.NewLine + Environment.NewLine
            + "Выбор источника и права на картографические данные - зона ответственности пользователя.")
    {
    }
}
