/* Stand-in for the Windows calls that PelleTra's App makes (gdi32, user32, kernel32), for Mono on
   Linux; PelleTra.exe.config maps those DLLs to this library. Under Mono an HDC is libgdiplus's
   GpGraphics and an HFONT is the Font's own GpFont: its family name leads through fontconfig to
   the font file, which FreeType reads. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <fontconfig/fontconfig.h>
#include <ft2build.h>
#include FT_FREETYPE_H
#include FT_TRUETYPE_TABLES_H

typedef uint16_t WCHAR;
typedef struct { uint32_t usb[4], csb[2]; } FONTSIGNATURE;
int GdipGetFamily(void *font, void **family);
int GdipGetFamilyName(void *family, WCHAR name[32], uint16_t language);
int GdipDeleteFontFamily(void *family);

#define GDI_ERROR 0xFFFFFFFFu
#define GGI_MARK_NONEXISTING_GLYPHS 1
#define SLOTS 64
static void *dcs[SLOTS], *fonts[SLOTS];   /* the font selected into each device context */
static FT_Library ft;

/* A new UTF-8 copy of a zero-terminated UTF-16 string. */
static char *utf8(const WCHAR *s) {
  int len = 0, used;
  while (s[len]) len++;
  char *out = malloc(len * 3 + 1), *p = out;
  const FcChar8 *src = (const FcChar8 *)s;
  FcChar32 c;
  for (len *= 2; len > 0 && (used = FcUtf16ToUcs4(src, FcEndianLittle, &c, len)) > 0; src += used, len -= used)
    p += FcUcs4ToUtf8(c, (FcChar8 *)p);
  *p = 0;
  return out;
}

/* The face of the font selected into hdc, or NULL; the caller frees it with FT_Done_Face. */
static FT_Face face_of(void *hdc) {
  void *font = NULL, *family;
  WCHAR name[32];
  FcChar8 *file;
  int i, index;
  FcResult r;
  FT_Face face = NULL;
  for (i = 0; i < SLOTS; i++) if (hdc && dcs[i] == hdc) font = fonts[i];
  if (!font || GdipGetFamily(font, &family) != 0) return NULL;
  i = GdipGetFamilyName(family, name, 0);
  GdipDeleteFontFamily(family);
  if (i != 0) return NULL;
  char *utf = utf8(name);
  FcPattern *pat = FcPatternCreate(), *match;
  FcPatternAddString(pat, FC_FAMILY, (FcChar8 *)utf);
  free(utf);
  FcConfigSubstitute(NULL, pat, FcMatchPattern);
  FcDefaultSubstitute(pat);
  match = FcFontMatch(NULL, pat, &r);
  FcPatternDestroy(pat);
  if (match && FcPatternGetString(match, FC_FILE, 0, &file) == FcResultMatch
      && FcPatternGetInteger(match, FC_INDEX, 0, &index) == FcResultMatch
      && (ft || !FT_Init_FreeType(&ft)) && FT_New_Face(ft, (const char *)file, index, &face))
    face = NULL;
  if (match) FcPatternDestroy(match);
  return face;
}

/* Makes the fonts of a file usable by family name in this process; returns how many it holds. */
static int add_fonts(const WCHAR *file) {
  char *path = utf8(file);
  FT_Face face;
  int n = 0;
  if ((ft || !FT_Init_FreeType(&ft)) && !FT_New_Face(ft, path, -1, &face)) {
    n = face->num_faces;
    FT_Done_Face(face);
  }
  if (n && !FcConfigAppFontAddFile(NULL, (const FcChar8 *)path)) n = 0;
  free(path);
  return n;
}

int AddFontResourceEx(const WCHAR *file, uint32_t flags, void *reserved) { return add_fonts(file); }
int AddFontResource(const WCHAR *file) { return add_fonts(file); }

/* Remembers obj as the font selected into hdc (NULL selects none) and returns the one before. */
void *SelectObject(void *hdc, void *obj) {
  int i, free_slot = -1;
  for (i = 0; i < SLOTS; i++) {
    if (dcs[i] == hdc) {
      void *old = fonts[i];
      fonts[i] = obj;
      if (!obj) dcs[i] = NULL;
      return old;
    }
    if (!dcs[i] && free_slot < 0) free_slot = i;
  }
  if (obj && free_slot >= 0) { dcs[free_slot] = hdc; fonts[free_slot] = obj; }
  return NULL;
}

/* The GpFont belongs to its Font: nothing to free. */
int DeleteObject(void *obj) { return 1; }

uint32_t GetGlyphIndices(void *hdc, const WCHAR *text, int n, uint16_t *indices, uint32_t flags) {
  FT_Face face = face_of(hdc);
  int i;
  if (!face) return GDI_ERROR;
  for (i = 0; i < n; i++) {
    FT_UInt glyph = FT_Get_Char_Index(face, text[i]);
    indices[i] = glyph ? glyph : (flags & GGI_MARK_NONEXISTING_GLYPHS) ? 0xFFFF : 0;
  }
  FT_Done_Face(face);
  return n;
}

/* Fills the font's Unicode and code-page ranges from its OS/2 table; returns DEFAULT_CHARSET (1)
   when no font is selected. */
int GetTextCharsetInfo(void *hdc, FONTSIGNATURE *sig, uint32_t flags) {
  FT_Face face = face_of(hdc);
  TT_OS2 *os2 = face ? FT_Get_Sfnt_Table(face, FT_SFNT_OS2) : NULL;
  memset(sig, 0, sizeof *sig);
  if (os2) {
    sig->usb[0] = os2->ulUnicodeRange1; sig->usb[1] = os2->ulUnicodeRange2;
    sig->usb[2] = os2->ulUnicodeRange3; sig->usb[3] = os2->ulUnicodeRange4;
    sig->csb[0] = os2->ulCodePageRange1; sig->csb[1] = os2->ulCodePageRange2;
  }
  if (!face) return 1;
  FT_Done_Face(face);
  return 0;
}

/* No other windows, DPI contexts or working-set trimming here. */
int SendNotifyMessage(void *hwnd, uint32_t msg, void *wparam, void *lparam) { return 1; }
int SetProcessDpiAwarenessContext(void *context) { return 1; }
int SetProcessWorkingSetSize(void *process, void *min, void *max) { return 1; }
