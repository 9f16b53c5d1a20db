using System.Collections.Generic;
using UnityEngine;

namespace SlingMod;

/// <summary>Mod language switch (SlingSettings.Language: 0 English, 1 Russian).
///  Menu entries call T with the English text; it returns the Russian when the
///  switch is on and a Russian table has an entry. Every call records the English
///  text (Seen); texts without a Russian entry are listed in Missing.</summary>
internal static class Lang
{
    public static bool Russian => SlingSettings.Language != null && SlingSettings.Language.Value == 1;

    public static string T(string en)
    {
        if (string.IsNullOrEmpty(en)) return en;
        Seen.Add(en);
        if (!Russian) return en;
        return Ru.TryGetValue(en, out string v) ? v : Track(en);
    }

    public static string Tape(string en)
    {
        if (string.IsNullOrEmpty(en)) return en;
        Seen.Add("tape:" + en);
        if (!Russian) return en;
        if (RuTape.TryGetValue(en, out string v)) return v;
        Track("tape:" + en);
        return en;
    }

    private static string Track(string en)
    {
        if (!Missing.Contains(en)) Missing.Add(en);
        return en;
    }

    // English text of every menu entry shown so far.
    public static readonly HashSet<string> Seen = new HashSet<string>();
    public static readonly List<string> Missing = new List<string>();
    public static readonly string[] Names = {"English", "Russian"};

    public static bool HasRussian(string key) =>
        key.StartsWith("tape:") ? RuTape.ContainsKey(key.Substring(5)) : Ru.ContainsKey(key);

    /// <summary>The menu language and how many of the names shown so far have a Russian line.</summary>
    public static string Describe()
    {
        int translated = 0;
        foreach (string key in Seen)
            if (HasRussian(key)) translated++;
        return Names[Russian ? 1 : 0] + " (" + translated + " of " + Seen.Count + " names seen have Russian, "
            + (Seen.Count - translated) + " do not)";
    }

    // Tape colour names.
    private static readonly Dictionary<string, string> RuTape = new()
    {
        {"Yellow", "Жёлтая"}, {"Black", "Чёрная"}, {"Olive green", "Оливковая"}, {"Tan", "Песочная"},
        {"White", "Белая"}, {"Red", "Красная"}, {"Orange", "Оранжевая"}, {"Blue", "Синяя"},
        {"Pink", "Розовая"}, {"Neon green", "Неоновая зелёная"}, {"Purple", "Фиолетовая"},
        {"Cyan", "Голубая"}, {"Gray", "Серая"}, {"Brown", "Коричневая"}, {"Maroon", "Бордовая"},
        {"Silver", "Серебристая"}, {"Teal", "Бирюзовая"}, {"Lime", "Лаймовая"}, {"Gold", "Золотая"},
    };

    // English name -> Russian.
    private static readonly Dictionary<string, string> Ru = new()
    {
        {"Enabled", "Включено"},
        {"Attach strap to last held item", "Надеть ремень на последний предмет в руках"},
        {"Calibrate strap on last held item", "Настроить крепления ремня на последнем предмете"},
        {"Wrap tape", "Обмотка лентой"},
        {"Wear spots", "Места ношения"},
        {"Color and look", "Цвет и вид"},
        {"Remove and forget", "Снять и забыть"},
        {"Settings", "Настройки (Settings)"},
        {"Take strap off body", "Снять ремень с тела"},
        {"Remove strap from last held item", "Убрать ремень с последнего предмета"},
        {"Remove all straps", "Убрать все ремни"},
        {"Remove all tape from last held item", "Снять всю ленту с последнего предмета"},
        {"Forget saved settings of last held gun", "Забыть сохранённое для последнего оружия"},
        {"Forget all saved guns", "Забыть все сохранённые оружия"},
        {"Start wrapping (last held item)", "Начать обмотку (последний предмет)"},
        {"Stop wrapping", "Закончить обмотку"},
        {"Undo last wrap on last held item", "Отменить последнюю обмотку на последнем предмете"},
        {"Eraser mode (the trigger takes off the wrap you aim at)", "Ластик (курок снимает обмотку, на которую целишься)"},
        {"Tape colors", "Цвета ленты"},
        {"More colors", "Ещё цвета"},
        {"Even more colors", "Ещё больше цветов"},
        {"Your own color (RGB)", "Свой цвет (RGB)"},
        {"Red", "Красный"},
        {"Green", "Зелёный"},
        {"Blue", "Синий"},
        {"Shape and pattern", "Форма и узор"},
        {"Pattern", "Узор"},
        {"Finish", "Поверхность"},
        {"Tape width (m)", "Ширина ленты (м)"},
        {"Turns around the part", "Витков вокруг детали"},
        {"Gap to the part (m)", "Зазор до детали (м)"},
        {"Thickness (m)", "Толщина (м)"},
        {"Wind around (Auto = best guess)", "Вокруг чего мотать (Auto = по догадке)"},
        {"Wear and color of new wraps", "Износ и цвет новых обмоток"},
        {"Color of new wraps", "Цвет новых обмоток"},
        {"New random color after every wrap", "Новый случайный цвет после каждой обмотки"},
        {"Wear (dirt, frayed edges, wrinkles)", "Износ (грязь, лохматые края, складки)"},
        {"Loose end (the last bit lifts off the part)", "Свободный конец (край отходит от детали)"},
        {"Reset the tape settings", "Сбросить настройки ленты"},
        {"Carry presets (which spots are on)", "Наборы мест (какие места включены)"},
        {"Upper body", "Верх тела"},
        {"Waist and hips", "Пояс и бока"},
        {"Legs", "Ноги"},
        {"Where a gun hangs (memory and size)", "Где висит оружие (память и размер)"},
        {"Which spot catches the strap", "Какое место ловит ремень"},
        {"Forget where the last held gun was worn", "Забыть, где носили последнее оружие"},
        {"Mounts and hook", "Крепления и застёжка"},
        {"Mounts on the body", "Крепления на теле"},
        {"Mount style", "Вид креплений"},
        {"Hook animation (the clip snaps on and off)", "Анимация застёжки (клипса защёлкивается)"},
        {"Second point (hang the strap on two spots by hand)", "Вторая точка (повесить ремень на два места руками)"},
        {"Both shoulders at once (the strap goes on the other shoulder too)", "Сразу оба плеча (ремень вешается и на второе плечо)"},
        {"Tick when a spot is within reach", "Лёгкий тычок в руке, когда место рядом"},
        {"Breakaway (strap lets go when pulled hard)", "Отрыв (ремень отпускает при сильном рывке)"},
        {"Body and catching", "Тело и захват"},
        {"Body size (1 = average)", "Размер тела (1 = средний)"},
        {"Cross-body (shoulder + opposite hip)", "Через грудь (плечо + противоположный бок)"},
        {"Auto-fit strap length to the spot", "Подгонять длину ремня под место"},
        {"Show dots on wear spots", "Точки на местах ношения"},
        {"Quick draw (trigger near the spot)", "Быстрое выхватывание (курок у места)"},
        {"Catch radius (m)", "Радиус захвата (м)"},
        {"Take-off distance (m)", "Расстояние снятия (м)"},
        {"Body turn zone (deg)", "Зона поворота тела (град.)"},
        {"Side (m, minus = left)", "В сторону (м, минус = влево)"},
        {"Height (m, minus = below head)", "Высота (м, минус = ниже головы)"},
        {"Forward (m, minus = back)", "Вперёд (м, минус = назад)"},
        {"Save here: right hand (4 s)", "Сохранить здесь: правая рука (4 с)"},
        {"Save here: left hand (4 s)", "Сохранить здесь: левая рука (4 с)"},
        {"Model", "Модель"},
        {"Next model", "Следующая модель"},
        {"Charm on the strap", "Брелок на ремне"},
        {"Second charm", "Второй брелок"},
        {"Thinner when stretched", "Тоньше при растяжении"},
        {"Surprise me (random look)", "Удиви меня (случайный вид)"},
        {"Themes (a whole look at once)", "Темы (весь вид сразу)"},
        {"More themes", "Ещё темы"},
        {"Even more themes", "Ещё больше тем"},
        {"Show hardware (fittings, adjuster)", "Показывать фурнитуру (крепления, регулятор)"},
        {"End fitting", "Крепление на конце"},
        {"Adjuster", "Регулятор"},
        {"Metal finish", "Отделка металла"},
        {"Stripes", "Полосы"},
        {"Stripe effect (flat bands)", "Эффект полос (плоские ремни)"},
        {"Accent colour (stripes, tail tip)", "Цвет акцента (полосы, кончик хвоста)"},
        {"Wear, patches and lettering", "Износ, нашивки и надписи"},
        {"Wear (scratches, dirt)", "Износ (царапины, грязь)"},
        {"Patch on the band (flat bands only)", "Нашивка на ремне (только плоские)"},
        {"Stitches glow in the dark (flat bands)", "Швы светятся в темноте (плоские ремни)"},
        {"Neon glow", "Неоновое свечение"},
        {"Lettering: next", "Надпись: следующая"},
        {"Lettering: previous", "Надпись: предыдущая"},
        {"Lettering: read tag.txt", "Надпись: прочитать tag.txt"},
        {"Paint strap on last held item", "Покрасить ремень на последнем предмете"},
        {"Paint ALL straps with this look", "Покрасить ВСЕ ремни этим видом"},
        {"Strap on last held item follows global look", "Ремень на последнем предмете снова по общему виду"},
        {"Look slot ", "Слот вида "},
        {"Save the current look here", "Сохранить текущий вид сюда"},
        {"Use this look", "Применить этот вид"},
        {"Next of the saved looks", "Следующий из сохранённых видов"},
        {"Button for the next look (hold a strap)", "Кнопка следующего вида (с ремнём в руке)"},
        {"Longer (last held item)", "Длиннее (последний предмет)"},
        {"Shorter (last held item)", "Короче (последний предмет)"},
        {"Automatic length (last held item)", "Автоматическая длина (последний предмет)"},
        {"Smart length: longer guns get longer straps", "Умная длина: длинному оружию длинный ремень"},
        {"Presets", "Наборы"},
        {"More presets", "Ещё наборы"},
        {"Camo and weaves", "Камуфляж и плетения"},
        {"Texture", "Текстура"},
        {"Color", "Цвет"},
        {"Match gun color (if readable)", "Цвет оружия (если читается)"},
        {"Turn red when stretched", "Краснеет при растяжении"},
        {"Reload the chosen picture", "Перечитать выбранную картинку"},
        {"Next picture (pictures folder)", "Следующая картинка (папка pictures)"},
        {"Previous picture", "Предыдущая картинка"},
        {"Strap model", "Модель ремня"},
        {"Fitting room (on / off): a strap hangs in front of you", "Примерочная (вкл/выкл): ремень висит перед тобой"},
        {"Other players (Fusion)", "Другие игроки (Fusion)"},
        {"Show my straps to other players", "Показывать мои ремни другим игрокам"},
        {"Show the straps of other players", "Показывать ремни других игроков"},
        {"Fusion link: tell me what is going on", "Связь с Fusion: что сейчас происходит"},
        {"Hardware and stripes", "Фурнитура и полосы"},
        {"Paint and look slots", "Покраска и слоты видов"},
        {"Strap length", "Длина ремня"},
        {"Dirt and cleaning", "Грязь и чистка"},
        {"Dirt (the strap gets dirty with use)", "Грязь (ремень пачкается при использовании)"},
        {"Wash the strap on the last held item", "Помыть ремень на последнем предмете"},
        {"Wash ALL straps", "Помыть ВСЕ ремни"},
        {"Laser test (20 s)", "Проверка лазера (20 с)"},
        {"Cancel calibration", "Отменить настройку креплений"},
        {"Laser hand", "Рука с лазером"},
        {"Place button", "Кнопка постановки точки"},
        {"Laser direction", "Направление лазера"},
        {"Laser tilt (deg, plus = up)", "Наклон лазера (град., плюс = вверх)"},
        {"Laser range (m)", "Дальность лазера (м)"},
        {"Dot size (m)", "Размер точки (м)"},
        {"Remember guns (strap, paint, tape)", "Помнить оружие (ремень, краска, лента)"},
        {"Auto-attach strap on grab", "Сам надевать ремень при хвате"},
        {"Move the strap to the item in your other hand (trigger)", "Перенести ремень на предмет в другой руке (курок)"},
        {"Most straps at the same time", "Больше всего ремней одновременно"},
        {"Share my look (copy + look_export.txt)", "Поделиться видом (копия + look_export.txt)"},
        {"Take a look (clipboard or look_import.txt)", "Принять вид (буфер или look_import.txt)"},
        {"Write a diagnostics report", "Записать отчёт диагностики"},
        {"Safety and backups", "Безопасность и копии"},
        {"Simplify by itself when slow", "Упрощать само, если медленно"},
        {"Run the self-test (selftest.txt)", "Запустить самопроверку (selftest.txt)"},
        {"Write one support file (support.txt)", "Записать файл для поддержки (support.txt)"},
        {"Clean up objects left behind (no strap or tape in use)", "Убрать оставшиеся объекты (если нет ремней и ленты)"},
        {"Back up my settings", "Сохранить копию настроек"},
        {"Restore my settings from the backup", "Вернуть настройки из копии"},
        {"Reset ALL settings to normal", "Сбросить ВСЕ настройки"},
        {"What the strap lies on", "На чём лежит ремень"},
        {"Floor and walls", "Пол и стены"},
        {"Your body", "Твоё тело"},
        {"The gun it hangs from", "Оружие, на котором он висит"},
        {"Loose objects (props)", "Свободные предметы"},
        {"Your hands", "Твои руки"},
        {"Light, shadow and motion", "Свет, тень и движение"},
        {"Level light on the strap (0 = fixed)", "Свет уровня на ремне (0 = постоянный)"},
        {"Shadow of the strap on your body", "Тень ремня на теле"},
        {"Soft swing (buckles and charms swing when you move)", "Мягкое раскачивание (пряжки и брелоки качаются)"},
        {"Charms jump when the gun is fired", "Брелоки подпрыгивают при выстреле"},
        {"Low detail (faster: no stitches, patches, shadow or swing)", "Мало деталей (быстрее: без швов, нашивок, тени и качания)"},
        {"Sounds, buzz and hints", "Звуки, вибрация и подсказки"},
        {"Material sounds (creak, rattle, rustle)", "Звуки материалов (скрип, лязг, шорох)"},
        {"Buzz in the hand when the strap is stretched", "Вибрация в руке при растяжении"},
        {"Dot at the point your hand would grab", "Точка, где рука возьмёт ремень"},
        {"Marks on the strap (ends, adjuster, clips)", "Метки на ремне (концы, регулятор, клипсы)"},
        {"Slide the length by hand (grip + trigger at the adjuster)", "Менять длину рукой (хват + курок у регулятора)"},
        {"Language, popups and tips", "Язык, окна и советы (Language)"},
        {"Language / Язык (restart the game)", "Language / Язык (restart the game)"},
        {"Notifications", "Уведомления"},
        {"Show short tips (first steps)", "Короткие советы (первые шаги)"},
        {"Show the tips again from the start", "Показать советы заново"},
        {"Buzz and sounds", "Вибрация и звуки"},
        {"Controller buzz", "Вибрация контроллеров"},
        {"Buzz strength (all buzzes)", "Сила вибрации (вся)"},
        {"Stretch buzz strength (on top of that)", "Сила вибрации растяжения (сверх того)"},
        {"Click sounds", "Щелчки"},
        {"Metal clank when the strap snaps taut", "Лязг, когда ремень натягивается"},
        {"Sound volume", "Громкость звуков"},
        {"Strap physics", "Физика ремня"},
        {"Strap length (m)", "Длина ремня (м)"},
        {"Stiffness", "Жёсткость"},
        {"Damping", "Затухание"},
        {"Max pull (m/s2)", "Макс. тяга (м/с²)"},
        {"Strap width (m)", "Ширина ремня (м)"},
        {"Weight (0 = all guns alike, 1 = heavy ones swing more)", "Вес (0 = все одинаковы, 1 = тяжёлые качаются сильнее)"},
        {"Grab radius (m)", "Радиус хвата (м)"},
        {"Quick draw radius (m)", "Радиус быстрого выхватывания (м)"},
        {"Feel presets", "Наборы ощущения"},
        {"Soft bungee", "Мягкая резинка"},
        {"Normal", "Обычный"},
        {"Stiff", "Жёсткий"},
        {"Realism and comfort", "Реализм и удобство"},
        {"Laser and calibration", "Лазер и настройка креплений"},
        {"Guns, sharing and diagnostics", "Оружие, обмен и диагностика"},
        {"Black", "Чёрный"},
        {"Sand", "Песочный"},
        {"Olive", "Оливковый"},
        {"Camo", "Камуфляж"},
        {"White", "Белый"},
        {"My texture (strap.png)", "Своя текстура (strap.png)"},
        {"Brown", "Коричневый"},
        {"Orange", "Оранжевый"},
        {"Purple", "Фиолетовый"},
        {"Neon green", "Неоновый зелёный"},
        {"Cyan", "Голубой"},
        {"Pink", "Розовый"},
        {"Desert camo", "Пустынный камуфляж"},
        {"Urban camo", "Городской камуфляж"},
        {"Snow camo", "Снежный камуфляж"},
        {"Cobra weave (orange)", "Плетение «кобра» (оранжевое)"},
        {"Braid (olive)", "Косичка (оливковая)"},
        {"Neoprene (black)", "Неопрен (чёрный)"},
        {"Carbon", "Карбон"},
        {"Operator", "Оператор"},
        {"Ranger", "Рейнджер"},
        {"Medic", "Медик"},
        {"Pirate", "Пират"},
        {"Explorer", "Исследователь"},
        {"Cyber", "Кибер"},
        {"Parade", "Парад"},
        {"Ghost", "Призрак"},
        {"Night patrol", "Ночной патруль"},
        {"Hi-vis", "Сигнальный"},
        {"Steampunk", "Стимпанк"},
        {"Titan", "Титан"},
        {"Royal", "Королевский"},
        {"Salvage", "Старьёвщик"},
        {"Racer", "Гонщик"},
        {"Biker", "Байкер"},
        {"Pearls", "Жемчуг"},
        {"Sailor", "Моряк"},
        {"Everywhere", "Везде"},
        {"Rifle on the back", "Винтовка за спиной"},
        {"Rifle across the chest", "Винтовка через грудь"},
        {"Chest rig", "Нагрудная разгрузка"},
        {"Sidearm on the hip", "Пистолет на боку"},
        {"Light kit", "Лёгкий набор"},
        {"Pistol in the small of the back", "Пистолет на пояснице"},
        {"Leg rig", "Ножная разгрузка"},
        {"Tip", "Совет"},
        {"Open the menu: BoneMenu > Sling.", "Открой меню: BoneMenu > Sling."},
        {"Hold a gun, then press \"Attach strap to last held item\" in BoneMenu > Sling.", "Возьми оружие и нажми «Надеть ремень на последний предмет в руках» в BoneMenu > Sling."},
        {"To wear the strap, grip it with your free hand, bring it to your shoulder, chest or hip and let go.", "Чтобы повесить ремень на себя, возьмись за него свободной рукой, поднеси к плечу, груди или бедру и отпусти."},
        {"Wrap duct tape on a gun: BoneMenu > Sling > Wrap tape > Start wrapping.", "Обмотай оружие изолентой: BoneMenu > Sling > Обмотка лентой > Начать обмотку."},
    };
}
