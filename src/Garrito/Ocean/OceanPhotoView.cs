/*
 * Builds and runs the camera-mode overlay: a full-screen pointer catcher, a vignette, a
 * rule-of-thirds grid, corner brackets, a focus ring with a target label, a top bar with hint and
 * zoom, book/close/hide buttons, a shutter, a result card and a white flash. Build must run before
 * anything else; until then most members return early or return empty values. Pointer, shutter and
 * button input goes to the owning OceanPhoto, which drives this view back through SetLabel,
 * SetRing, SetZoom, Flash and ShowResult. Tick animates everything each frame, but only while the
 * root is active. Relayout runs on scaler changes and on Show.
 */
using System;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Garrito.Ocean
{
	/// <summary>
	/// Everything the camera puts on the lens: the frame, the focus ring, the
	/// shutter, and the card with the shot in the bottom-left corner.
	/// </summary>
	public sealed class OceanPhotoView
	{
		static readonly Color GridLine = OceanTheme.Rgba(255, 255, 255, 0.28f);
		static readonly Color GridShadow = OceanTheme.Rgba(0, 0, 0, 0.15f);
		static readonly Color Corner = OceanTheme.Rgba(255, 255, 255, 0.85f);
		static readonly Color RingDash = OceanTheme.Rgba(255, 255, 255, 0.55f);
		static readonly Color RingDot = OceanTheme.Rgba(255, 255, 255, 0.8f);
		static readonly Color Cream = OceanTheme.Hex("#ffe7a8");
		static readonly Color TagInk = OceanTheme.Hex("#2a1a00");
		static readonly Color PhotoBg = OceanTheme.Hex("#112233");
		static readonly Color ShutterFill = OceanTheme.Rgba(255, 255, 255, 0.14f);
		static readonly Color ShutterRing = OceanTheme.Rgba(0, 0, 0, 0.25f);
		static readonly Color ButtonTint = OceanTheme.Rgba(79, 233, 255, 0.12f);

		readonly OceanContext ctx;
		readonly OceanPhoto photo;
		OceanUiScaler scaler;
		RectTransform root;
		RectTransform safe;
		RectTransform catcher;
		readonly OceanPainter[] corners = new OceanPainter[4];
		RawImage vignette;
		Texture2D vignetteTex;
		RectTransform ringRt;
		OceanPainter ring;
		RectTransform labelRt;
		TextMeshProUGUI nameLabel;
		TextMeshProUGUI starsLabel;
		TextMeshProUGUI behLabel;
		OceanShape top;
		TextMeshProUGUI topHint;
		TextMeshProUGUI zoom;
		OceanTextFit hintFit;
		string zoomText;
		OceanButton book;
		OceanButton close;
		OceanButton hide;
		CanvasGroup hideGroup;
		RectTransform shutter;
		OceanShape shutterInner;
		OceanPhotoPress press;
		OceanShape res;
		RectTransform resRt;
		CanvasGroup resGroup;
		RectTransform resFrame;
		RawImage resImg;
		OceanShape resTag;
		TextMeshProUGUI resTagText;
		TextMeshProUGUI resName;
		TextMeshProUGUI resStars;
		TextMeshProUGUI resTip;
		OceanButton resBtn;
		LayoutElement resFrameSize;
		LayoutElement resCol;
		OceanShape flash;
		CanvasGroup flashGroup;
		/// <summary>
		/// A negative value means no flash is running; Flash sets it to 0 and Tick counts it up.
		/// </summary>
		float flashT = -1f;
		float resTimer;
		float resAnim;
		bool resOn;
		/// <summary>
		/// Starts true so the first Tick after Build paints the ring.
		/// </summary>
		bool ringDirty = true;
		bool ringLock;
		bool ringSp;
		/// <summary>
		/// Tracks the ring's animated scale separately from the transform, so Tick only writes the
		/// transform while this is moving.
		/// </summary>
		float ringScale = 1f;

		public OceanPhotoView(OceanContext context, OceanPhoto owner)
		{
			ctx = context;
			photo = owner;
		}

		/// <summary>
		/// False before Build and whenever the overlay is hidden.
		/// </summary>
		public bool Visible => root && root.gameObject.activeSelf;
		public bool ResultVisible => resOn;
		public string LabelText => nameLabel ? nameLabel.text : "";
		public string StarsText => starsLabel ? starsLabel.text : "";
		public string BehText => behLabel ? behLabel.text : "";
		public bool RingLocked => ringLock;
		public string ResultName => resName ? resName.text : "";
		/// <summary>
		/// Unlike the other getters, this returns null rather than "" when no tag is showing.
		/// </summary>
		public string ResultTag => resTag && resTag.gameObject.activeSelf ? resTagText.text : null;
		public Texture ResultImage => resImg ? resImg.texture : null;

		/// <summary>
		/// The star rating, with the glyphs drawn larger than the text around them.
		/// </summary>
		public static string Stars(string stars)
		{
			// Wraps the text in a TMP size tag at 135%. Null or empty input gives "", so callers
			// can pass it straight into a label.
			return string.IsNullOrEmpty(stars) ? "" : "<size=135%>" + stars + "</size>";
		}

		/// <summary>
		/// The photographer's glyphs. Guarded per glyph: whatever is already registered
		/// under a name is kept.
		/// </summary>
		public static void RegisterIcons()
		{
			// Each Has check is separate, so an icon already registered under "camera" or "fish"
			// is left untouched.
			if (!OceanIcons.Has("camera"))
				OceanIcons.Register("camera", new OceanIcons.Part[]
				{
					OceanIcons.Fill("M4 7.5h3.2l1.5-2.3h6.6l1.5 2.3H20c.8 0 1.5.7 1.5 1.5v9c0 .8-.7 1.5-1.5 1.5H4c-.8 0-1.5-.7-1.5-1.5V9c0-.8.7-1.5 1.5-1.5z").Paint(OceanTheme.Hex("#b8c4cc")),
					OceanIcons.Circle(12f, 13.2f, 4.3f, true).Paint(OceanTheme.Hex("#26323a")),
					OceanIcons.Circle(12f, 13.2f, 2.6f, true).Paint(OceanTheme.Hex("#5b7b8f")),
					OceanIcons.RoundRect(17.2f, 9f, 2.4f, 1.4f, 0.5f).Paint(OceanTheme.Hex("#ffd27a"))
				});
			if (!OceanIcons.Has("fish"))
				OceanIcons.Register("fish", new OceanIcons.Part[]
				{
					OceanIcons.Fill("M2.5 12c2.6-4.6 8.4-6 12.6-3l5.4-3.6v13.2L15.1 15c-4.2 3-10 1.6-12.6-3z").Paint(OceanTheme.Hex("#63b3ef")),
					OceanIcons.Circle(7f, 11f, 1.2f, true).Paint(OceanTheme.Hex("#0d2233"))
				});
		}

		/// <summary>
		/// Children are added in draw order. The catcher is at the bottom, then the vignette, grid,
		/// safe area, ring and label. The flash is the last child of root, so it covers everything,
		/// including the result card inside the safe area.
		/// </summary>
		public void Build(RectTransform layer)
		{
			RegisterIcons();
			scaler = layer.GetComponentInParent<OceanUiScaler>();
			root = OceanWidgets.Stretch(layer, "Photo viewfinder");

			// The surface is fully transparent but still a raycast target. Pointer events anywhere
			// that no later sibling catches reach OceanPhotoPointer.
			catcher = OceanWidgets.Stretch(root, "Pointer");
			var surface = catcher.gameObject.AddComponent<OceanShape>();
			surface.color = Color.clear;
			surface.Radius = 0f;
			surface.raycastTarget = true;
			catcher.gameObject.AddComponent<OceanPhotoPointer>().Photo = photo;

			vignette = OceanWidgets.Stretch(root, "Vignette").gameObject.AddComponent<RawImage>();
			vignette.raycastTarget = false;
			vignette.texture = vignetteTex = VignetteTexture();

			for (int i = 0; i < 4; i++)
			{
				var g = OceanWidgets.Shape(root, "Grid " + i, GridLine);
				g.SetShadow(GridShadow, 3f, 0f, default);
				var rt = g.rectTransform;
				// Even indices sit at one third and odd indices at two thirds. Indices 0 and 1 are
				// vertical 1-px lines anchored at x = p; indices 2 and 3 are horizontal lines
				// anchored at y = p.
				float p = i % 2 == 0 ? 0.33333334f : 2f / 3f;
				if (i < 2) { rt.anchorMin = new Vector2(p, 0); rt.anchorMax = new Vector2(p, 1); rt.sizeDelta = new Vector2(1, 0); }
				else { rt.anchorMin = new Vector2(0, p); rt.anchorMax = new Vector2(1, p); rt.sizeDelta = new Vector2(0, 1); }
				rt.pivot = new Vector2(0.5f, 0.5f);
				rt.anchoredPosition = Vector2.zero;
			}

			// Relayout shrinks this area by the screen insets. Controls go under it, while the
			// grid, ring and vignette under root span the whole screen.
			safe = OceanWidgets.Stretch(root, "Safe");

			var corners = new[] { OceanWidgets.TopLeft, OceanWidgets.TopRight, OceanWidgets.BottomLeft, OceanWidgets.BottomRight };
			for (int i = 0; i < 4; i++)
			{
				var rt = OceanWidgets.Rect(safe, "Corner " + i);
				var c = corners[i];
				// Each 34×34 bracket is placed 22 px inward from its corner, toward the centre.
				OceanWidgets.Place(rt, c, new Vector2(c.x > 0.5f ? -22 : 22, c.y > 0.5f ? -22 : 22), new Vector2(34f, 34f));
				var g = rt.gameObject.AddComponent<OceanPainter>();
				this.corners[i] = g;
				g.raycastTarget = false;
			}

			ringRt = OceanWidgets.Rect(root, "Focus ring");
			OceanWidgets.Place(ringRt, OceanWidgets.Center, Vector2.zero, new Vector2(86f, 86f));
			ring = ringRt.gameObject.AddComponent<OceanPainter>();
			ring.raycastTarget = false;

			labelRt = OceanWidgets.Rect(root, "Focus label");
			OceanWidgets.Place(labelRt, OceanWidgets.TopCenter, Vector2.zero);
			// Re-anchors to the centre after Place. With a top pivot and y = -52, the label's top
			// edge sits 52 px below centre, which is just under the 86-px ring.
			labelRt.anchorMin = labelRt.anchorMax = new Vector2(0.5f, 0.5f);
			labelRt.pivot = new Vector2(0.5f, 1f);
			labelRt.anchoredPosition = new Vector2(0f, -52f);
			OceanWidgets.VStack(labelRt.gameObject, 0f, null, TextAnchor.UpperCenter);
			OceanWidgets.Fit(labelRt.gameObject, true, true);
			nameLabel = Shadowed(OceanWidgets.Label(labelRt, "", 15f, OceanFont.SansBold, OceanTheme.Ink, TextAlignmentOptions.Center), OceanFont.SansBold);
			starsLabel = Shadowed(OceanWidgets.Label(labelRt, "", 13f, OceanFont.SansSemibold, OceanTheme.Gold, TextAlignmentOptions.Center), OceanFont.SansSemibold);
			OceanWidgets.LetterSpacing(starsLabel, 0.08f);
			behLabel = Shadowed(OceanWidgets.Label(labelRt, "", 12f, OceanFont.SansSemibold, Cream, TextAlignmentOptions.Center), OceanFont.SansSemibold);
			foreach (var l in new[] { nameLabel, starsLabel, behLabel })
				OceanWidgets.LineHeight(l, 1.3f);

			top = OceanWidgets.Panel(safe, "Top bar", 14f);
			top.raycastTarget = false;
			OceanWidgets.HStack(top.gameObject, 12f, OceanWidgets.Pad(14f, 14f, 7, 7), TextAnchor.MiddleCenter);
			OceanWidgets.Fit(top.gameObject, true, true);
			OceanWidgets.Icon(top.transform, "camera", 16f);
			topHint = OceanWidgets.Label(top.transform, OceanText.Get("photo.hint"), 12f, OceanFont.SansMedium, OceanTheme.Muted, TextAlignmentOptions.Left);
			topHint.overflowMode = TextOverflowModes.Ellipsis;
			// This starting cap of 900 is replaced in Relayout with a width derived from the safe
			// area.
			hintFit = OceanWidgets.MaxWidth(topHint, 900f, 0f);
			zoom = OceanWidgets.Label(top.transform, "×1.0", 13f, OceanFont.SansBold, OceanTheme.Accent, TextAlignmentOptions.Left);
			// This is the landscape position; Relayout moves the bar lower in portrait.
			OceanWidgets.Place(top.rectTransform, OceanWidgets.TopCenter, new Vector2(0, -16));

			book = OceanWidgets.Button(safe, OceanText.Get("photo.book"), OceanButtonStyle.Glass, () => photo.OpenBook(false), 13f);
			book.Stack.padding = OceanWidgets.Pad(14f, 14f, 0, 0);
			book.Stack.spacing = 6f;
			OceanWidgets.Size(book.gameObject, -1f, 44f, -1f, 44f);
			OceanWidgets.Icon(book.transform, "book", 16f).transform.SetAsFirstSibling();
			OceanWidgets.Fit(book.gameObject, true, true);
			OceanWidgets.Place(book.GetComponent<RectTransform>(), OceanWidgets.TopLeft, new Vector2(16, -16));

			close = OceanWidgets.IconButton(safe, "close", 44f, photo.Exit, OceanButtonStyle.Glass, 18f);
			OceanWidgets.Place(close.GetComponent<RectTransform>(), OceanWidgets.TopRight, new Vector2(-16, -16));

			hide = OceanWidgets.IconButton(safe, "fish", 44f, photo.ToggleHide, OceanButtonStyle.Glass, 22f);
			// Sits 52 px left of the close button, which is its 44-px width plus an 8-px gap.
			OceanWidgets.Place(hide.GetComponent<RectTransform>(), OceanWidgets.TopRight, new Vector2(-68, -16));
			hideGroup = OceanWidgets.Ensure<CanvasGroup>(hide.gameObject);

			shutter = OceanWidgets.Rect(safe, "Shutter");
			shutter.sizeDelta = new Vector2(74f, 74f);
			// A radius of 999 makes every shutter layer round. The outline reaches 3 px past the
			// 74-px shutter on each side.
			var sOuter = OceanWidgets.Shape(shutter, "Outline", Color.clear, 999f);
			sOuter.SetBorder(ShutterRing, 3f);
			var oRt = sOuter.rectTransform;
			oRt.anchorMin = Vector2.zero; oRt.anchorMax = Vector2.one;
			oRt.offsetMin = new Vector2(-3, -3); oRt.offsetMax = new Vector2(3, 3);
			var sBody = OceanWidgets.Shape(shutter, "Body", ShutterFill, 999f);
			sBody.SetBorder(Color.white, 4f);
			sBody.raycastTarget = true;
			var bRt = sBody.rectTransform;
			bRt.anchorMin = Vector2.zero; bRt.anchorMax = Vector2.one;
			bRt.offsetMax = bRt.offsetMin = Vector2.zero;
			shutterInner = OceanWidgets.Shape(shutter, "Disc", Color.white, 999f);
			OceanWidgets.Place(shutterInner.rectTransform, OceanWidgets.Center, Vector2.zero, new Vector2(54f, 54f));
			// Only the Body takes clicks and press state. Tick reads the press state to shrink the
			// inner disc.
			sBody.gameObject.AddComponent<OceanClick>().Clicked += photo.Shoot;
			press = sBody.gameObject.AddComponent<OceanPhotoPress>();

			BuildResult();

			flash = OceanWidgets.Shape(root, "Flash", Color.white, 0f);
			var fRt = flash.rectTransform;
			fRt.anchorMin = Vector2.zero; fRt.anchorMax = Vector2.one;
			fRt.offsetMax = fRt.offsetMin = Vector2.zero;
			flashGroup = OceanWidgets.Ensure<CanvasGroup>(flash.gameObject);
			flashGroup.alpha = 0f; flashGroup.blocksRaycasts = false; flashGroup.interactable = false;
			flash.gameObject.SetActive(false);

			// Relayout is only subscribed here, not called. Show(true) performs the first layout
			// after the root is turned on.
			if (scaler != null) scaler.Changed += Relayout;
			root.gameObject.SetActive(false);
		}

		static TextMeshProUGUI Shadowed(TextMeshProUGUI t, OceanFont face)
		{
			OceanWidgets.Fx(t, OceanTextFx.Shadow, face);
			return t;
		}

		/// <summary>
		/// Builds the result card as a tilted, masked photo beside a text column with a tag, name,
		/// stars, tip and book button. It starts hidden until ShowResult.
		/// </summary>
		void BuildResult()
		{
			res = OceanWidgets.Panel(safe, "Result", 14f);
			resRt = res.rectTransform;
			OceanWidgets.HStack(res.gameObject, 12f, OceanWidgets.Pad(10f), TextAnchor.MiddleLeft);
			OceanWidgets.Fit(res.gameObject, false, true);
			resGroup = OceanWidgets.Ensure<CanvasGroup>(res.gameObject);

			resFrame = OceanWidgets.Rect(res.transform, "Photo");
			// 128×72 is only the starting size; FitPhoto resizes the frame to each shot.
			resFrameSize = OceanWidgets.Size(resFrame.gameObject, 128f, 72f, 128f, 72f);
			var tilt = OceanWidgets.Rect(resFrame, "Tilt");
			tilt.anchorMin = Vector2.zero; tilt.anchorMax = Vector2.one;
			tilt.offsetMin = tilt.offsetMax = Vector2.zero;
			tilt.pivot = new Vector2(0.5f, 0.5f);
			// Tilts the photo by 2 degrees. The mask and the border are both children of Tilt, so
			// they rotate together.
			tilt.localRotation = Quaternion.Euler(0f, 0f, 2f);
			var mask = OceanWidgets.Shape(tilt, "Mask", PhotoBg, 8f);
			mask.SetShadow(OceanTheme.Rgba(0, 0, 0, 0.5f), 10f, 0f, new Vector2(0f, -2f));
			var mRt = mask.rectTransform;
			mRt.anchorMin = Vector2.zero; mRt.anchorMax = Vector2.one;
			mRt.offsetMin = mRt.offsetMax = Vector2.zero;
			// Clips the image to the mask's rounded 8-px shape while still drawing the dark
			// background behind it.
			mask.gameObject.AddComponent<Mask>().showMaskGraphic = true;
			resImg = OceanWidgets.Stretch(mask.transform, "Image").gameObject.AddComponent<RawImage>();
			resImg.raycastTarget = false;
			var border = OceanWidgets.Shape(tilt, "Border", Color.clear, 8f);
			border.SetBorder(Color.white, 2f);
			var brt = border.rectTransform;
			brt.anchorMin = Vector2.zero; brt.anchorMax = Vector2.one;
			brt.offsetMin = brt.offsetMax = Vector2.zero;

			var col = OceanWidgets.Rect(res.transform, "Text");
			OceanWidgets.VStack(col.gameObject, 3f, null, TextAnchor.UpperLeft);
			resCol = OceanWidgets.Size(col.gameObject, -1f, -1f, 0f, -1f, 1f);

			resTag = OceanWidgets.Shape(col, "Tag", OceanTheme.Gold, 999f);
			OceanWidgets.HStack(resTag.gameObject, 0f, OceanWidgets.Pad(8f, 8f, 2f, 2f), TextAnchor.MiddleCenter);
			resTagText = OceanWidgets.Label(resTag.transform, "", 11f, OceanFont.SansSemibold, TagInk, TextAlignmentOptions.Center);
			resTagText.fontStyle = FontStyles.UpperCase;
			OceanWidgets.LetterSpacing(resTagText, 0.05f);
			OceanWidgets.LineHeight(resTagText, 1.3f);

			resName = OceanWidgets.Label(col, "", 15f, OceanFont.SansBold, OceanTheme.Ink, TextAlignmentOptions.TopLeft, true);
			OceanWidgets.LineHeight(resName, 1.3f);
			resStars = OceanWidgets.Label(col, "", 20f, OceanFont.SansSemibold, OceanTheme.Gold, TextAlignmentOptions.Left);
			OceanWidgets.LetterSpacing(resStars, 0.06f);
			OceanWidgets.LineHeight(resStars, 1f);
			resTip = OceanWidgets.Label(col, "", 12f, OceanFont.SansMedium, OceanTheme.Muted, TextAlignmentOptions.TopLeft, true);
			OceanWidgets.LineHeight(resTip, 1.3f);

			resBtn = OceanWidgets.Button(col, OceanText.Get("photo.toBook"), OceanButtonStyle.Glass, () => photo.OpenBook(true), 12f);
			resBtn.Stack.padding = OceanWidgets.Pad(12f, 12f, 6, 6);
			OceanWidgets.Size(resBtn.gameObject, -1f, -1f, -1f, 34f);
			resBtn.Shape.color = ButtonTint;
			resBtn.Shape.SetBorder(OceanTheme.Line, 1f);

			res.gameObject.SetActive(false);
		}

		/// <summary>
		/// Creates a 64×64 radial falloff that is stretched over the screen. Clamp keeps the edge
		/// pixels from wrapping. d is distance from centre scaled by √2. Alpha is 0 until d = 0.55,
		/// then ramps to 0.45 at d = 1. For example, an edge midpoint has d ≈ 0.70 and alpha ≈
		/// 0.15, and a corner has d ≈ 0.98 and alpha ≈ 0.43.
		/// </summary>
		static Texture2D VignetteTexture()
		{
			var t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
			t.wrapMode = TextureWrapMode.Clamp;
			t.name = "Photo vignette";
			var px = new Color[64 * 64];
			for (int y = 0; y < 64; y++)
				for (int x = 0; x < 64; x++)
				{
					var dx = (x + 0.5f) / 64f - 0.5f;
					var dy = (y + 0.5f) / 64f - 0.5f;
					var d = Mathf.Sqrt((dx * dx + dy * dy) * 2f);
					var a = 0.45f * Mathf.Clamp01((d - (1f - 0.45f)) / 0.45f);
					px[y * 64 + x] = OceanTheme.WebBlend(new Color(0f, 10f / 255f, 20f / 255f, a));
				}
			t.SetPixels(px);
			t.Apply(false);
			return t;
		}

		void Relayout()
		{
			if (!root || scaler == null) return;
			// In this code x is the left inset, y the top, z the right and w the bottom, as the
			// two offset lines show.
			var ins = scaler.Insets;
			safe.offsetMin = new Vector2(ins.x, ins.w);
			safe.offsetMax = new Vector2(-ins.z, -ins.y);

			bool portrait = scaler.Narrow;
			bool coarse = scaler.Coarse;
			bool low = scaler.Short;
			var vp = scaler.Viewport;
			var safeW = vp.x - ins.x - ins.z;

			topHint.gameObject.SetActive(!coarse);
			// The hint gets whatever width is left after fixed allowances for the bar's padding,
			// icon, gaps and zoom text. A floor of 60 applies. For example, landscape with safeW
			// 800 gives 800 − 150 − 118 = 532, and portrait with safeW 390 gives 390 − 32 − 118 =
			// 240.
			hintFit.MaxWidth = Mathf.Max(60, (portrait ? safeW - 2f * 16f : safeW - 150f) - 28 - 16 - 24 - 50);
			hintFit.SetDirty();
			// In portrait the bar drops to 70 px, below the 44-px button row at 16, which ends at
			// 60.
			OceanWidgets.Place(top.rectTransform, OceanWidgets.TopCenter, new Vector2(0, portrait ? -70 : -16));

			if (portrait)
				OceanWidgets.Place(shutter, OceanWidgets.BottomCenter, new Vector2(0, 24));
			else
				OceanWidgets.Place(shutter, OceanWidgets.MiddleRight, new Vector2(-28, 0));

			// On short screens the card is at most 300 px or 44% of the width; otherwise it is at
			// most 340 px or the width minus 32. For example, a short 600-px viewport gives 264.
			float w = low ? Mathf.Min(300f, vp.x * 0.44f) : Mathf.Min(340f, vp.x - 32f);
			// In portrait the card rises to 112, clearing the bottom-centre shutter, which ends at
			// 24 + 74 = 98. Tick reuses the same y values for its slide.
			OceanWidgets.Place(resRt, OceanWidgets.BottomLeft, new Vector2(16f, portrait ? 112 : 16));
			resRt.sizeDelta = new Vector2(w, resRt.sizeDelta.y);
			FitPhoto();

			ringDirty = true;
			DrawCorners();
		}

		/// <summary>
		/// Builds one L-shaped polyline in a 34×34 box: a vertical leg, a quarter arc of radius 6.5
		/// centred at (8, 8), then a horizontal leg. Index 0, the top-left bracket, uses the points
		/// unchanged. Indices 1 and 3 mirror x, and 2 and 3 mirror y.
		/// </summary>
		void DrawCorners()
		{
			for (int i = 0; i < 4; i++)
			{
				var g = corners[i];
				if (g == null) continue;
				g.Clear();
				bool right = i == 1 || i == 3;
				bool bottom = i >= 2;
				var pts = new System.Collections.Generic.List<Vector2>();
				pts.Add(new Vector2(1.5f, 34f));
				for (int s = 0; s <= 8; s++)
				{
					float ang = Mathf.PI + s * Mathf.PI * 0.5f / 8f;
					pts.Add(new Vector2(8f + Mathf.Cos(ang) * 6.5f, 8f + Mathf.Sin(ang) * 6.5f));
				}
				pts.Add(new Vector2(34f, 1.5f));
				for (int j = 0; j < pts.Count; j++)
					pts[j] = new Vector2(right ? 34f - pts[j].x : pts[j].x, bottom ? 34f - pts[j].y : pts[j].y);
				g.StrokePolyline(pts, 3f, Corner);
			}
		}

		/// <summary>
		/// Paints in the ring's 86×86 box centred at (43, 43). When locked, seven halo strokes
		/// spread outward, up to ext/2 beyond radius 43, with alpha falling quadratically. For
		/// example, special i = 1 gives 0.55 × 0.735 × 0.6 ≈ 0.24, and i = 7 gives 0. A solid ring
		/// is drawn on top. When unlocked, a thin dashed circle is drawn instead. The centre dot is
		/// always painted.
		/// </summary>
		void DrawRing()
		{
			ringDirty = false;
			ring.Clear();
			if (ringLock)
			{
				var col = ringSp ? OceanTheme.Gold : OceanTheme.Accent;
				float a = ringSp ? 0.55f : 0.45f;
				float ext = ringSp ? 16f : 14f;
				for (int i = 1; i <= 7; i++)
				{
					float k = i / 7f;
					ring.StrokeCircle(43, 43, 43f + k * ext * 0.5f, ext / 7f + 0.5f, OceanTheme.Alpha(col, a * (1f - k) * (1f - k) * 0.6f));
				}
				ring.StrokeCircle(43, 43, 41.5f, 3f, col);
			}
			else
				ring.StrokeCircle(43, 43, 42f, 2f, RingDash, 6f, 5f);
			ring.FillCircle(43, 43, 3f, RingDot);
		}

		// ----- actions -----------------------------------------------------

		public void Show(bool on)
		{
			// Returns early if Build has not run. Showing clears the pointer state, unlocks the
			// ring, empties the label and relays out for the current screen.
			if (!root) return;
			root.gameObject.SetActive(on);
			if (on)
			{
				// Moves the viewfinder above its sibling layers.
				root.SetAsLastSibling();
				OceanPhotoPointer.Reset(catcher);
				ringLock = ringSp = false;
				ringScale = 1f;
				ringDirty = true;
				SetLabel("", "", "");
				Relayout();
			}
		}

		/// <summary>
		/// Null text becomes "". Each line is hidden when its text is empty, so the vertical stack
		/// collapses around the lines that remain.
		/// </summary>
		public void SetLabel(string name, string stars, string beh)
		{
			if (!nameLabel) return;
			nameLabel.text = name ?? "";
			starsLabel.text = Stars(stars);
			behLabel.text = beh ?? "";
			starsLabel.gameObject.SetActive(!string.IsNullOrEmpty(stars));
			behLabel.gameObject.SetActive(!string.IsNullOrEmpty(beh));
			nameLabel.gameObject.SetActive(!string.IsNullOrEmpty(name));
		}

		public void SetRing(bool lockOn, bool special)
		{
			// Returns when nothing changed, so callers can call this every frame without
			// repainting the ring.
			if (lockOn == ringLock && special == ringSp) return;
			ringLock = lockOn;
			ringSp = special;
			ringDirty = true;
		}

		public void SetZoom(float z)
		{
			// Invariant culture keeps a period as the decimal mark. For example, 2 formats as
			// "2.0". The label is only written when the string changes.
			var s = OceanText.Get("photo.zoom", z.ToString("0.0", CultureInfo.InvariantCulture));
			if (s != zoomText) { zoomText = s; zoom.text = s; }
		}

		public void SetHideButton(bool on)
		{
			// Dims the fish button to 0.45 while hiding is on.
			if (hideGroup) hideGroup.alpha = on ? 0.45f : 1f;
		}

		public void Flash()
		{
			if (!flash) return;
			flash.gameObject.SetActive(true);
			// Moves the flash back to the top of the root's children, since Show or later
			// additions may have moved it.
			flash.transform.SetAsLastSibling();
			flashT = 0f;
			flashGroup.alpha = 0.95f;
		}

		public void ShowResult(OceanPhotoShot shot, string tag, string name, string stars, string tip)
		{
			if (!res) return;
			// A null shot clears the image, and FitPhoto then falls back to a 16:9 frame.
			resImg.texture = shot?.Img;

			resTag.gameObject.SetActive(!string.IsNullOrEmpty(tag));
			resTagText.text = tag ?? "";
			resName.text = name ?? "";
			resStars.text = Stars(stars);
			resStars.gameObject.SetActive(!string.IsNullOrEmpty(stars));
			resTip.text = tip ?? "";
			resBtn.gameObject.SetActive(true);

			FitPhoto();

			// When the card is already showing, its content is swapped without restarting the
			// slide-in. The 4.2-s timer restarts in every case.
			if (!resOn)
			{
				resOn = true;
				res.gameObject.SetActive(true);
				resAnim = 0f;
			}
			resTimer = 4.2f;
			// Forces the layout to rebuild now, so the card's height matches the new text in the
			// same frame.
			LayoutRebuilder.ForceRebuildLayoutImmediate(resRt);
		}

		public void HideResult(bool instant)
		{
			// A non-instant hide only clears the flag; Tick then fades the card out and
			// deactivates it.
			resOn = false;
			if (instant && res)
			{
				resAnim = 0f;
				res.gameObject.SetActive(false);
			}
		}

		/// <summary>
		/// The frame is 96 or 128 wide, and its height follows the texture's aspect up to a cap of
		/// 140. The uvRect then crops to centre. For example, a 1080×1920 shot at width 128 gives
		/// aspect 0.5625 and h = 140. frameAspect is then 0.914, so v ≈ 0.615 and about 19% is
		/// cropped from the top and bottom. Max(1, height) guards against division by zero.
		/// </summary>
		void FitPhoto()
		{
			if (!resImg) return;
			bool low = scaler != null && scaler.Short;
			float w = low ? 96 : 128;
			var tex = resImg.texture;
			float aspect = tex != null ? (float)tex.width / Mathf.Max(1, tex.height) : 16f / 9f;
			float h = Mathf.Min(140f, w / aspect);
			resFrameSize.preferredWidth = resFrameSize.minWidth = w;
			resFrameSize.preferredHeight = resFrameSize.minHeight = h;
			float frameAspect = w / h;
			if (aspect > frameAspect)
			{
				// Wider than the frame: keep the full height, crop the sides.
				float u = frameAspect / aspect;
				resImg.uvRect = new Rect((1f - u) / 2f, 0f, u, 1f);
			}
			else
			{
				// Taller than the frame: keep the full width, crop top/bottom.
				float v = aspect / frameAspect;
				resImg.uvRect = new Rect(0f, (1f - v) / 2f, 1f, v);
			}
		}

		public void Tick(float rdt)
		{
			// Does nothing while the view is hidden, so the flash, result timer and ring
			// animations pause with it.
			if (!root || !root.gameObject.activeSelf) return;

			if (flashT >= 0f)
			{
				flashT += rdt;
				float t = Mathf.Clamp01(flashT / 0.5f);
				// Cubic ease-out over 0.5 s. At 0.25 s, t = 0.5, o = 0.875 and alpha ≈ 0.12.
				float o = 1f - (1f - t) * (1f - t) * (1f - t);
				flashGroup.alpha = 0.95f * (1f - o);
				if (t >= 1f)
				{
					flashT = -1f;
					flash.gameObject.SetActive(false);
				}
			}

			if (resOn)
			{
				resTimer -= rdt;
				if (resTimer <= 0f) resOn = false;
			}
			if (res.gameObject.activeSelf)
			{
				// Moves toward 1 or 0 over 0.30 s. A quadratic ease-out drives alpha, and the card
				// slides up 20 px as it appears. It blocks raycasts only while on and deactivates
				// once fully faded.
				resAnim = Mathf.MoveTowards(resAnim, resOn ? 1f : 0f, rdt / 0.30f);
				float o = 1f - (1f - resAnim) * (1f - resAnim);
				resGroup.alpha = o;
				resGroup.blocksRaycasts = resOn;
				var ap = resRt.anchoredPosition;
				float y = scaler != null && scaler.Narrow ? 112 : 16;
				resRt.anchoredPosition = new Vector2(ap.x, y - 20f * (1f - o));
				if (!resOn && resAnim <= 0f) res.gameObject.SetActive(false);
			}

			float s = ringLock ? 0.86f : 1f;
			if (ringScale != s)
			{
				// The step covers the whole 0.14 difference between 1 and 0.86 in 0.2 s.
				// MoveTowards lands exactly on the target, so the inequality test stops the
				// updates.
				ringScale = Mathf.MoveTowards(ringScale, s, rdt / 0.2f * 0.14f);
				ringRt.localScale = Vector3.one * ringScale;
			}
			if (ringDirty) DrawRing();

			// The disc shrinks to 0.85 while the shutter is held and returns to 1, moving 0.15 in
			// 0.1 s.
			float ds = press != null && press.Down ? 0.85f : 1f;
			var sc = shutterInner.transform.localScale.x;
			if (sc != ds) shutterInner.transform.localScale = Vector3.one * Mathf.MoveTowards(sc, ds, rdt / 0.1f * 0.15f);
		}

		public void Dispose()
		{
			// Unsubscribes before destroying so the scaler no longer calls Relayout on a destroyed
			// root. The vignette texture is created in code, so it is destroyed here along with
			// the objects.
			if (scaler != null) scaler.Changed -= Relayout;
			if (vignetteTex) UnityEngine.Object.Destroy(vignetteTex);
			if (root) UnityEngine.Object.Destroy(root.gameObject);
		}
	}
}
