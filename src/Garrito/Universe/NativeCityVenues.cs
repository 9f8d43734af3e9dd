/*
 * Builds the city's corner chips and their pop-up panels: a chip's button opens a hidden panel
 * that sits beside the chip on the same canvas, and each venue component builds its own chip and
 * panel in Start. The hall, shop and ride components read NativeCity for its visitor and catalog.
 * Their Update methods show or hide the chips by the visitor's horizontal distance to a place.
 * Sitting in the hall respawns the visitor, while the ride disables the CharacterController until
 * RestoreVisitor puts the visitor back where they boarded.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Garrito.Universe {
// A chip in the city's lower-right corner that opens a centred panel; the city's venues build on it.
static class NativeCityChip {
    /// <summary>
    /// Each chip gets a new canvas under owner. The chip is anchored and pivoted at the canvas's
    /// lower-right corner, 24 units in from the right and height units up, and its button fills it
    /// with a 7-unit margin (236 = 250 − 2·7).
    /// </summary>
    public static GameObject Chip(Transform owner, string label, float height, UnityEngine.Events.UnityAction open) {
        var chip = NativeUI.Panel(NativeUI.Canvas(owner).transform, new Vector2(-24, height), new Vector2(250, 58), new Vector2(1, 0));
        NativeUI.Button(chip, label, new Vector2(7, -7), new Vector2(236, 44), open);
        return chip.gameObject;
    }
    /// <summary>
    /// The panel is a centred sibling of the chip on the same canvas, 440 wide and 70 + 52 per row
    /// high, with the close button under the rows. For rows = 3 the panel is 226 high and the close
    /// button spans −180 to −224. It starts inactive, so only the chip's callback shows it.
    /// </summary>
    public static RectTransform Panel(GameObject chip, string title, int rows) {
        var panel = NativeUI.Panel(chip.transform.parent, Vector2.zero, new Vector2(440, 70 + rows * 52), new Vector2(.5f, .5f));
        NativeUI.Text(panel, title, new Vector2(18, -14), new Vector2(400, 30), 22);
        NativeUI.Button(panel, "Закрыть", new Vector2(18, -24 - rows * 52), new Vector2(404, 44), () => panel.gameObject.SetActive(false));
        panel.gameObject.SetActive(false);
        return panel;
    }
}

// Nova Hall's auditorium: inside the hall "Nova Hall · программа" opens its panel, where the visitor takes a seat
// (the walk stops) or stands up again.
public sealed class NativeHall : MonoBehaviour {
    NativeCity city;
    NativePlace place;
    GameObject chip, panel;
    Text seat;
    public bool Seated { get; private set; }
    public bool PanelOpen => panel && panel.activeSelf;

    void Start() {
        // Without a NativeCity the hall is not registered, and Update returns early.
        city = FindAnyObjectByType<NativeCity>(); place = GetComponentInParent<NativeDistrict>().Place;
        if(city) city.Hall = this;
        // The lambda reads the panel field at click time, so it can be passed before panel is
        // assigned on the next line.
        chip = NativeCityChip.Chip(transform, "Nova Hall · программа", 222, () => panel.SetActive(true));
        var rect = NativeCityChip.Panel(chip, "NOVA HALL · ПРОГРАММА", 3); panel = rect.gameObject;
        NativeUI.Text(rect, "Вечер премьер · зал открыт для гостей города", new Vector2(18, -56), new Vector2(400, 40), 16);
        // The button's child Text is kept so Sit and Stand can relabel it, and this one button
        // switches between sitting and standing.
        seat = NativeUI.Button(rect, "Занять место", new Vector2(18, -104), new Vector2(404, 44), () => { if(Seated) Stand(); else Sit(); }).GetComponentInChildren<Text>(true);
    }
    void Sit() {
        var visitor = city.Visitor;
        // The spawn point is 12 units along +z from the hall's centre and 0.3 up, with yaw 180 so
        // the visitor faces along −z, back toward the centre.
        visitor.SpawnPoint = place.center + new Vector3(0f, .3f, 12f); visitor.SpawnYaw = 180f; visitor.ResetVisitor();
        Seated = true; seat.text = "Встать";
    }
    /// <summary>
    /// Standing only clears the flag and the label; the visitor is not moved. seat is null until
    /// Start has run.
    /// </summary>
    public void Stand() { Seated = false; if(seat) seat.text = "Занять место"; }
    public void Hide() { if(panel) panel.SetActive(false); }
    void Update() {
        if(!city || !city.Visitor) return;
        var offset = city.Visitor.transform.position - place.center; offset.y = 0;
        // Only horizontal distance counts because y is zeroed. The chip hides while the panel is
        // open, so the two never show together.
        chip.SetActive(offset.magnitude < place.radius && !PanelOpen);
    }
}

// The city's music: "Музыка" opens the panel of the city's stations; the chosen one plays over the whole city.
public sealed class NativeCityMusic : MonoBehaviour {
    /// <summary>
    /// Stations and Clips are parallel: index i gives both the label and the Resources clip name of
    /// one station.
    /// </summary>
    static readonly string[] Stations = { "Nova FM · городской поп", "Марина · лаунж у воды", "Комета · ночной джаз" }, Clips = { "nova-fm", "marina", "kometa" };
    GameObject panel;
    Text playing;
    AudioSource source;
    public NativeCity City { get; set; }
    public bool PanelOpen => panel && panel.activeSelf;

    void Start() {
        source = gameObject.AddComponent<AudioSource>(); source.loop = true; source.playOnAwake = false;
        // Unlike the hall's chip, this chip toggles the panel open and shut.
        var chip = NativeCityChip.Chip(transform, "Музыка", 90, () => panel.SetActive(!panel.activeSelf));
        // Two extra rows hold the now-playing line and the off button. With 3 stations the panel
        // is 330 high: text at −56, off at −76, stations at −128, −180 and −232, and close at
        // −284.
        var rect = NativeCityChip.Panel(chip, "МУЗЫКА ГОРОДА", Stations.Length + 2); panel = rect.gameObject;
        playing = NativeUI.Text(rect, "Сейчас играет: тишина", new Vector2(18, -56), new Vector2(400, 30), 16);
        // station copies i so each lambda keeps its own index, not the shared loop variable's
        // final value.
        for(int i = 0; i < Stations.Length; i++) { int station = i; NativeUI.Button(rect, Stations[i], new Vector2(18, -128 - i * 52), new Vector2(404, 44), () => Play(station)); }
        NativeUI.Button(rect, "Выключить", new Vector2(18, -76), new Vector2(404, 44), () => Play(-1));
    }
    // A station's clip (Resources/Native/CityMusic) loops over the city; -1 stops it. The label names what the source plays.
    void Play(int station) {
        source.Stop();
        if(station >= 0) { source.clip = Resources.Load<AudioClip>("Native/CityMusic/" + Clips[station]); source.Play(); }
        // For −1 the source is stopped, so isPlaying is false and Stations is never indexed with
        // −1.
        playing.text = "Сейчас играет: " + (source.isPlaying ? Stations[station] : "тишина");
    }
}

// Shops and services: "Покупки" opens the list of the city's shops; a row takes the visitor there.
public sealed class NativeCityCommerce : MonoBehaviour {
    static readonly string[] Shops = { "bank", "mall", "food-court", "salon" };
    GameObject panel;
    public NativeCity City { get; set; }
    public bool PanelOpen => panel && panel.activeSelf;

    void Start() {
        // City must be assigned before Start, which reads its catalog.
        var chip = NativeCityChip.Chip(transform, "Покупки", 156, () => panel.SetActive(!panel.activeSelf));
        var rect = NativeCityChip.Panel(chip, "МАГАЗИНЫ И УСЛУГИ", Shops.Length); panel = rect.gameObject;
        var city = City.Catalog.city;
        for(int i = 0; i < Shops.Length; i++) {
            // A shop id missing from the catalog gets no button and leaves its row empty. Each
            // click lambda captures this iteration's place.
            var place = Array.Find(city, p => p.id == Shops[i]);
            // The visit runs as a coroutine on City, not on this component.
            if(place != null) NativeUI.Button(rect, place.title + "  →", new Vector2(18, -56 - i * 52), new Vector2(404, 44), () => { panel.SetActive(false); City.StartCoroutine(City.Visit(place)); });
        }
    }
}

// Rides: by the Ferris wheel "Колесо обозрения · прокатиться" carries the visitor once round the wheel;
// RestoreVisitor sets them down where they boarded.
public sealed class NativeCityActivities : MonoBehaviour {
    /// <summary>
    /// Seconds is one full turn. Radius is the ride's circle and does not depend on the place's
    /// radius.
    /// </summary>
    const float Seconds = 40f, Radius = 30f;
    NativePlace wheel;
    GameObject chip;
    Vector3 boarded;
    float clock;
    public NativeCity City { get; set; }
    public bool Riding { get; private set; }

    void Start() {
        // If the catalog has no wheel, Update does nothing.
        wheel = Array.Find(City.Catalog.city, p => p.id == "wheel");
        chip = NativeCityChip.Chip(transform, "Колесо · прокатиться", 222, Ride);
    }
    void Ride() {
        if(Riding || !City.Ready || City.Visitor.InputBlocked) return;
        // The boarding point is kept for RestoreVisitor. The controller is disabled so only this
        // script moves the visitor during the ride.
        boarded = City.Visitor.transform.position; City.Visitor.GetComponent<CharacterController>().enabled = false;
        Riding = true; clock = 0;
    }
    public void RestoreVisitor() {
        if(!Riding) return;
        Riding = false; clock = 0;
        // The position is set before the controller is enabled again.
        City.Visitor.transform.position = boarded; City.Visitor.GetComponent<CharacterController>().enabled = true;
    }
    void Update() {
        if(!City || !City.Visitor || wheel == null) return;
        var offset = City.Visitor.transform.position - wheel.center; offset.y = 0;
        chip.SetActive(City.Ready && !Riding && offset.magnitude < wheel.radius);
        if(!Riding) return;
        // angle grows by 2π every 40 s. The path is a vertical circle in the x–y plane: relative
        // to the wheel centre it is (0, 2, 0) at 0 s, (30, 32, 0) at 10 s and (0, 62, 0) at the
        // top at 20 s.
        clock += Time.deltaTime; float angle = clock / Seconds * Mathf.PI * 2f;
        City.Visitor.transform.position = wheel.center + new Vector3(Mathf.Sin(angle) * Radius, Radius + 2f - Mathf.Cos(angle) * Radius, 0f);
        // After one full turn the ride ends through the same RestoreVisitor that outside callers
        // use.
        if(clock >= Seconds) RestoreVisitor();
    }
}
}
