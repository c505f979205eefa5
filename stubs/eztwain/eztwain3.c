/* Stand-in for EZTwain's Eztwain3.dll (a device toolkit): the twelve TWAIN_/DIB_/PDF_ entry points BRIDATOEzTWAIN calls.
 * Loads the pages of a TIFF or JPEG file and writes them in order into a multipage TIFF, PDF or DCX file. */
#include <stdio.h> /* avant jpeglib.h */
#include <jpeglib.h>
#include <setjmp.h>
#include <stdlib.h>
#include <string.h>
#include <tiffio.h>

enum { MULTIPAGE_TIFF, MULTIPAGE_PDF, MULTIPAGE_DCX };
/* codes de BRIDATOEzTWAIN.ConversionResult */
enum { SUCCES = 0, ECHEC_CHARGEMENT = -3, ERREUR_ECRITURE = -4, ERREUR_INTERNE = -5, FICHIER_NON_OUVERT = -6 };
enum { PAPER_NONE, PAPER_A4 };

/* image chargée : pixels RGB 8 bits, ligne par ligne de haut en bas */
typedef struct { int largeur, hauteur, dpi; unsigned char *rvb; } DIB;

/* réglages de la session */
static char titre[256];
static int cle, format = MULTIPAGE_TIFF, qualite = 75, papier = PAPER_NONE, page_a_charger;
/* fichier multipage en cours */
static FILE *sortie;
static TIFF *tiff_sortie;
static long *positions; /* PDF : position de chaque objet ; DCX : de chaque page */
static int nb_pages;

void TWAIN_SetAppTitle(const char *s) { snprintf(titre, sizeof titre, "%s", s); }
void TWAIN_SetApplicationKey(int n) { cle = n; }
void TWAIN_SetJpegQuality(int n) { qualite = n > 0 ? n : 75; }
void DIB_SelectPageToLoad(int n) { page_a_charger = n; }

int TWAIN_SetMultipageFormat(int n)
{
	if (n < MULTIPAGE_TIFF || n > MULTIPAGE_DCX)
		return ECHEC_CHARGEMENT;
	format = n;
	return SUCCES;
}

int PDF_SelectPageSize(int n)
{
	if (n != PAPER_NONE && n != PAPER_A4)
		return 0;
	papier = n;
	return 1;
}

void DIB_Free(DIB *d)
{
	if (d) free(d->rvb);
	free(d);
}

static DIB *nouveau_dib(int largeur, int hauteur, double dpi)
{
	DIB *d = malloc(sizeof *d);
	d->largeur = largeur;
	d->hauteur = hauteur;
	d->dpi = dpi >= 1 ? (int)(dpi + 0.5) : 72;
	d->rvb = malloc((size_t)largeur * hauteur * 3);
	return d;
}

/* 1 : TIFF, 2 : JPEG, 0 : absent ou autre */
static int type_fichier(const char *fichier)
{
	unsigned char m[4] = {0};
	FILE *f = fopen(fichier, "rb");
	if (!f) return 0;
	size_t lus = fread(m, 1, 4, f);
	fclose(f);
	if (lus == 4 && (!memcmp(m, "II", 2) || !memcmp(m, "MM", 2))) return 1;
	return lus >= 2 && m[0] == 0xFF && m[1] == 0xD8 ? 2 : 0;
}

int DIB_GetFilePageCount(const char *fichier)
{
	int type = type_fichier(fichier), n = -1;
	if (type == 2) return 1;
	TIFF *t = type == 1 ? TIFFOpen(fichier, "r") : NULL;
	if (t) {
		n = TIFFNumberOfDirectories(t);
		TIFFClose(t);
	}
	return n;
}

static DIB *charger_tiff(const char *fichier, int page)
{
	TIFF *t = TIFFOpen(fichier, "r");
	DIB *d = NULL;
	uint32_t l, h, *p;
	float res = 0;
	uint16_t unite = RESUNIT_INCH;
	if (!t) return NULL;
	if (TIFFSetDirectory(t, page) && TIFFGetField(t, TIFFTAG_IMAGEWIDTH, &l) && TIFFGetField(t, TIFFTAG_IMAGELENGTH, &h)) {
		p = _TIFFmalloc((tmsize_t)l * h * 4);
		if (p && TIFFReadRGBAImageOriented(t, l, h, p, ORIENTATION_TOPLEFT, 0)) {
			TIFFGetField(t, TIFFTAG_XRESOLUTION, &res);
			TIFFGetFieldDefaulted(t, TIFFTAG_RESOLUTIONUNIT, &unite);
			d = nouveau_dib(l, h, unite == RESUNIT_CENTIMETER ? res * 2.54 : res);
			for (size_t i = 0; i < (size_t)l * h; i++) {
				d->rvb[3 * i] = TIFFGetR(p[i]);
				d->rvb[3 * i + 1] = TIFFGetG(p[i]);
				d->rvb[3 * i + 2] = TIFFGetB(p[i]);
			}
		}
		_TIFFfree(p);
	}
	TIFFClose(t);
	return d;
}

/* libjpeg quitte le processus sur erreur par défaut : on revient ici à la place */
struct erreur_jpeg { struct jpeg_error_mgr mgr; jmp_buf retour; };
static void erreur_jpeg(j_common_ptr c) { longjmp(((struct erreur_jpeg *)c->err)->retour, 1); }

static DIB *charger_jpeg(const char *fichier)
{
	struct jpeg_decompress_struct c;
	struct erreur_jpeg e;
	DIB *volatile d = NULL;
	FILE *f = fopen(fichier, "rb");
	if (!f) return NULL;
	c.err = jpeg_std_error(&e.mgr);
	e.mgr.error_exit = erreur_jpeg;
	if (setjmp(e.retour)) {
		jpeg_destroy_decompress(&c);
		fclose(f);
		DIB_Free(d);
		return NULL;
	}
	jpeg_create_decompress(&c);
	jpeg_stdio_src(&c, f);
	jpeg_read_header(&c, TRUE);
	c.out_color_space = JCS_RGB;
	jpeg_start_decompress(&c);
	d = nouveau_dib(c.output_width, c.output_height, c.density_unit == 1 ? c.X_density : c.density_unit == 2 ? c.X_density * 2.54 : 0);
	while (c.output_scanline < c.output_height) {
		JSAMPROW ligne = d->rvb + (size_t)c.output_scanline * d->largeur * 3;
		jpeg_read_scanlines(&c, &ligne, 1);
	}
	jpeg_finish_decompress(&c);
	jpeg_destroy_decompress(&c);
	fclose(f);
	return d;
}

DIB *DIB_LoadFromFilename(const char *fichier)
{
	switch (type_fichier(fichier)) {
	case 1: return charger_tiff(fichier, page_a_charger);
	case 2: return page_a_charger == 0 ? charger_jpeg(fichier) : NULL;
	default: return NULL;
	}
}

int TWAIN_EndMultipageFile(void);

int TWAIN_BeginMultipageFile(const char *fichier)
{
	if (sortie || tiff_sortie) TWAIN_EndMultipageFile();
	nb_pages = 0;
	if (format == MULTIPAGE_TIFF)
		return (tiff_sortie = TIFFOpen(fichier, "w")) ? SUCCES : ERREUR_ECRITURE;
	if (!(sortie = fopen(fichier, "wb")))
		return ERREUR_ECRITURE;
	positions = calloc(3, sizeof *positions);
	if (format == MULTIPAGE_PDF)
		fputs("%PDF-1.4\n%\xE2\xE3\xCF\xD3\n", sortie);
	else /* en-tête DCX (numéro magique, 1023 positions de page, 0), rempli à la fin */
		for (int i = 0; i < 4096; i++) fputc(0, sortie);
	return ferror(sortie) ? ERREUR_ECRITURE : SUCCES;
}

static int page_tiff(DIB *d)
{
	TIFFSetField(tiff_sortie, TIFFTAG_SUBFILETYPE, FILETYPE_PAGE);
	TIFFSetField(tiff_sortie, TIFFTAG_IMAGEWIDTH, d->largeur);
	TIFFSetField(tiff_sortie, TIFFTAG_IMAGELENGTH, d->hauteur);
	TIFFSetField(tiff_sortie, TIFFTAG_BITSPERSAMPLE, 8);
	TIFFSetField(tiff_sortie, TIFFTAG_SAMPLESPERPIXEL, 3);
	TIFFSetField(tiff_sortie, TIFFTAG_PHOTOMETRIC, PHOTOMETRIC_RGB);
	TIFFSetField(tiff_sortie, TIFFTAG_PLANARCONFIG, PLANARCONFIG_CONTIG);
	TIFFSetField(tiff_sortie, TIFFTAG_COMPRESSION, COMPRESSION_ADOBE_DEFLATE);
	TIFFSetField(tiff_sortie, TIFFTAG_XRESOLUTION, (float)d->dpi);
	TIFFSetField(tiff_sortie, TIFFTAG_YRESOLUTION, (float)d->dpi);
	TIFFSetField(tiff_sortie, TIFFTAG_RESOLUTIONUNIT, RESUNIT_INCH);
	TIFFSetField(tiff_sortie, TIFFTAG_PAGENUMBER, nb_pages, 0);
	for (int y = 0; y < d->hauteur; y++)
		if (TIFFWriteScanline(tiff_sortie, d->rvb + (size_t)y * d->largeur * 3, y, 0) < 0)
			return ERREUR_ECRITURE;
	return TIFFWriteDirectory(tiff_sortie) ? SUCCES : ERREUR_ECRITURE;
}

static int page_pdf(DIB *d)
{
	struct jpeg_compress_struct c;
	struct erreur_jpeg e;
	unsigned char *jpeg = NULL;
	unsigned long taille = 0;
	c.err = jpeg_std_error(&e.mgr);
	e.mgr.error_exit = erreur_jpeg;
	if (setjmp(e.retour)) {
		jpeg_destroy_compress(&c);
		free(jpeg);
		return ERREUR_INTERNE;
	}
	jpeg_create_compress(&c);
	jpeg_mem_dest(&c, &jpeg, &taille);
	c.image_width = d->largeur;
	c.image_height = d->hauteur;
	c.input_components = 3;
	c.in_color_space = JCS_RGB;
	jpeg_set_defaults(&c);
	jpeg_set_quality(&c, qualite, TRUE);
	jpeg_start_compress(&c, TRUE);
	while (c.next_scanline < c.image_height) {
		JSAMPROW ligne = d->rvb + (size_t)c.next_scanline * d->largeur * 3;
		jpeg_write_scanlines(&c, &ligne, 1);
	}
	jpeg_finish_compress(&c);
	jpeg_destroy_compress(&c);

	/* en points entiers : la page a la taille de l'image, ou A4 avec l'image ajustée au centre */
	int l = d->largeur * 72 / d->dpi, h = d->hauteur * 72 / d->dpi, pl = l, ph = h;
	if (papier == PAPER_A4) {
		pl = 595;
		ph = 842;
		if ((long)l * ph > (long)h * pl) { h = (long)h * pl / l; l = pl; }
		else { l = (long)l * ph / h; h = ph; }
	}
	int o = 3 + 3 * nb_pages; /* image, contenu, page */
	positions = realloc(positions, (o + 3) * sizeof *positions);
	positions[o] = ftell(sortie);
	fprintf(sortie, "%d 0 obj\n<< /Type /XObject /Subtype /Image /Width %d /Height %d /ColorSpace /DeviceRGB "
		"/BitsPerComponent 8 /Filter /DCTDecode /Length %lu >>\nstream\n", o, d->largeur, d->hauteur, taille);
	fwrite(jpeg, 1, taille, sortie);
	fputs("\nendstream\nendobj\n", sortie);
	free(jpeg);
	char contenu[96];
	int n = snprintf(contenu, sizeof contenu, "q %d 0 0 %d %d %d cm /Im0 Do Q", l, h, (pl - l) / 2, (ph - h) / 2);
	positions[o + 1] = ftell(sortie);
	fprintf(sortie, "%d 0 obj\n<< /Length %d >>\nstream\n%s\nendstream\nendobj\n", o + 1, n, contenu);
	positions[o + 2] = ftell(sortie);
	fprintf(sortie, "%d 0 obj\n<< /Type /Page /Parent 2 0 R /MediaBox [0 0 %d %d] /Resources << /XObject << /Im0 %d 0 R >> >> "
		"/Contents %d 0 R >>\nendobj\n", o + 2, pl, ph, o, o + 1);
	return ferror(sortie) ? ERREUR_ECRITURE : SUCCES;
}

static void ecrire16(unsigned char *p, int v) { p[0] = v & 0xFF; p[1] = v >> 8 & 0xFF; }

/* page DCX : une image PCX 24 bits (3 plans) compressée en RLE */
static int page_dcx(DIB *d)
{
	if (nb_pages == 1023) return ERREUR_INTERNE;
	unsigned char e[128] = {10, 5, 1, 8}, ligne[65536];
	int octets = (d->largeur + 1) & ~1;
	if (octets > (int)sizeof ligne) return ERREUR_INTERNE;
	ecrire16(e + 8, d->largeur - 1);
	ecrire16(e + 10, d->hauteur - 1);
	ecrire16(e + 12, d->dpi);
	ecrire16(e + 14, d->dpi);
	e[65] = 3;
	ecrire16(e + 66, octets);
	ecrire16(e + 68, 1);
	positions = realloc(positions, (nb_pages + 1) * sizeof *positions);
	positions[nb_pages] = ftell(sortie);
	fwrite(e, 1, sizeof e, sortie);
	for (int y = 0; y < d->hauteur; y++)
		for (int plan = 0; plan < 3; plan++) {
			memset(ligne, 0, octets);
			for (int x = 0; x < d->largeur; x++)
				ligne[x] = d->rvb[((size_t)y * d->largeur + x) * 3 + plan];
			for (int i = 0, n; i < octets; i += n) {
				for (n = 1; i + n < octets && n < 63 && ligne[i + n] == ligne[i]; n++);
				if (n > 1 || ligne[i] >= 0xC0) fputc(0xC0 | n, sortie);
				fputc(ligne[i], sortie);
			}
		}
	return ferror(sortie) ? ERREUR_ECRITURE : SUCCES;
}

int TWAIN_DibWritePage(DIB *d)
{
	if (!sortie && !tiff_sortie) return FICHIER_NON_OUVERT;
	if (!d) return ERREUR_INTERNE;
	int r = format == MULTIPAGE_TIFF ? page_tiff(d) : format == MULTIPAGE_PDF ? page_pdf(d) : page_dcx(d);
	if (r == SUCCES) nb_pages++;
	return r;
}

int TWAIN_EndMultipageFile(void)
{
	int r = SUCCES;
	if (tiff_sortie) {
		TIFFClose(tiff_sortie);
		tiff_sortie = NULL;
		return SUCCES;
	}
	if (!sortie) return FICHIER_NON_OUVERT;
	if (format == MULTIPAGE_PDF) {
		int n = 3 + 3 * nb_pages;
		positions[2] = ftell(sortie);
		fprintf(sortie, "2 0 obj\n<< /Type /Pages /Count %d /Kids [", nb_pages);
		for (int i = 0; i < nb_pages; i++) fprintf(sortie, " %d 0 R", 5 + 3 * i);
		fputs(" ] >>\nendobj\n", sortie);
		positions[1] = ftell(sortie);
		fputs("1 0 obj\n<< /Type /Catalog /Pages 2 0 R >>\nendobj\n", sortie);
		long xref = ftell(sortie);
		fprintf(sortie, "xref\n0 %d\n0000000000 65535 f \n", n);
		for (int i = 1; i < n; i++) fprintf(sortie, "%010ld 00000 n \n", positions[i]);
		fprintf(sortie, "trailer\n<< /Size %d /Root 1 0 R >>\nstartxref\n%ld\n%%%%EOF\n", n, xref);
	} else {
		unsigned char p[4] = {0xB1, 0x68, 0xDE, 0x3A}; /* 987654321 */
		fseek(sortie, 0, SEEK_SET);
		fwrite(p, 1, 4, sortie);
		for (int i = 0; i < nb_pages; i++) {
			for (int k = 0; k < 4; k++) p[k] = positions[i] >> (8 * k) & 0xFF;
			fwrite(p, 1, 4, sortie);
		}
	}
	if (ferror(sortie)) r = ERREUR_ECRITURE;
	if (fclose(sortie)) r = ERREUR_ECRITURE;
	sortie = NULL;
	free(positions);
	positions = NULL;
	return r;
}
