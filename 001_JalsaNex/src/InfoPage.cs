/*
 * Shows a scrolling list of explanatory cards about what the computer collects. Each card has a
 * title, a body and an optional button that navigates elsewhere in the application. The
 * constructor builds a fresh topic list through Topics, turns each entry into a bordered card with
 * Card, and stores the navigation callback that those buttons invoke with a key.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalsaNex;

internal class InfoPage : Grid
{
    /// <summary>
    /// The navigation callback, invoked with a page key such as "telemetry", "ghost" or "sandbox"
    /// when a card's button is clicked.
    /// </summary>
    private readonly System.Action<string> _nav;

    /// <summary>
    /// Cards appear in the same order as the topics in the list.
    /// </summary>
    public InfoPage(Window owner, System.Action<string> nav)
    {
        _nav = nav;
        var root = new StackPanel { Margin = new Thickness(16) };
        root.Children.Add(UI.PageTitle("Информация"));
        root.Children.Add(UI.PageSub("Что собирает этот компьютер и где это выключить."));

        foreach (var t in Topics())
            root.Children.Add(Card(t));

        Children.Add(UI.Scroll(root));
    }

    /// <summary>
    /// Each call builds a new list. Title and Body are stored untranslated and passed through
    /// Lang.T when rendered. The last topic has a null NavKey, so its card has no button.
    /// </summary>
    private static List<Topic> Topics() => new()
    {
        new Topic
        {
            Title = "Windows фотографирует ваш экран (Recall)",
            Body = "Recall на Copilot+ ПК снимает экран каждые несколько секунд — переписку, документы, пароли при вводе. Переключатель в каталоге запрещает его политикой, в том числе заранее.",
            NavKey = "telemetry", NavLabel = "Отключить в мониторе",
        },
        new Topic
        {
            Title = "Диагностика Windows — это не только «ошибки»",
            Body = "Кроме сбоев — список программ и оборудования, статистика функций, набор текста и поиск. Каждый канал — отдельная строка в мониторе телеметрии.",
            NavKey = "telemetry", NavLabel = "Открыть монитор",
        },
        new Topic
        {
            Title = "Браузеры живут дольше своих окон",
            Body = "Chrome, Edge и Яндекс.Браузер работают в фоне и связываются с серверами без открытых окон. Каналы отключаются по отдельности, браузер продолжает работать.",
            NavKey = "telemetry", NavLabel = "Проверить браузеры",
        },
        new Topic
        {
            Title = "Ноутбук отчитывается производителю",
            Body = "HP, ASUS, Dell и Lenovo собирают данные об использовании ПК. Если сборщик вернётся после обновления, программа предложит отключить снова.",
            NavKey = "telemetry", NavLabel = "Проверить свой ПК",
        },
        new Topic
        {
            Title = "Игровое железо тоже собирает",
            Body = "NVIDIA, AMD и периферия шлют статистику и отчёты о сбоях. Отключение не влияет на игры и драйверы.",
            NavKey = "telemetry", NavLabel = "Отключить в мониторе",
        },
        new Topic
        {
            Title = "Программы умеют прятаться",
            Body = "Часть софта ставится без записи в «Программах и компонентах», но работает и обновляется. Сканер невидимок убирает такие установки в карантин.",
            NavKey = "ghost", NavLabel = "Сканировать систему",
        },
        new Topic
        {
            Title = "Кто может слушать и смотреть",
            Body = "Доступ к камере, микрофону и геолокации выдаётся одним кликом и копится годами. Контейнер отзывает его и режет сеть; «Выпустить» возвращает как было.",
            NavKey = "sandbox", NavLabel = "Открыть контейнер",
        },
        new Topic
        {
            Title = "Почему мы уверены в этой программе",
            Body = "Программа работает локально и ничего не отправляет. В сеть — только проверка обновлений; это видно в мониторе соединений.",
            NavKey = null, NavLabel = null,
        },
    };

    /// <summary>
    /// Stacks the translated title, the translated body and, when there is a target, a left-aligned
    /// navigation button inside a rounded card.
    /// </summary>
    private FrameworkElement Card(Topic t)
    {
        var sp = new StackPanel();
        sp.Children.Add(new TextBlock
        {
            Text = Lang.T(t.Title), FontFamily = Theme.Font, FontSize = 15, FontWeight = FontWeights.Bold,
            Foreground = Theme.Ink, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 6)
        });
        sp.Children.Add(new TextBlock
        {
            Text = Lang.T(t.Body), FontFamily = Theme.Font, FontSize = 12.5, Foreground = Theme.Muted,
            TextWrapping = TextWrapping.Wrap, LineHeight = 19
        });
        // Topics without a NavKey get no button, so NavLabel is not read for them.
        if (t.NavKey != null)
        {
            var btn = Theme.Btn(t.NavLabel, "ghost", null);
            btn.HorizontalAlignment = HorizontalAlignment.Left;
            btn.Margin = new Thickness(0, 10, 0, 0);
            // Copying the key into a local string lets the click handler capture just the string
            // rather than the Topic.
            string key = t.NavKey;
            btn.Click += (s, e) => _nav(key);
            sp.Children.Add(btn);
        }
        // Bottom margin of 10 spaces consecutive cards in the page's stack panel.
        return new Border
        {
            Background = Theme.Bg2, BorderBrush = Theme.Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(12),
            Margin = new Thickness(0, 0, 0, 10), Child = sp
        };
    }

    /// <summary>
    /// Plain data holder for one card. All four fields are nullable, and only Title and Body are
    /// always filled in Topics.
    /// </summary>
    private class Topic
    {
        public string? Title, Body, NavKey, NavLabel;
    }
}
