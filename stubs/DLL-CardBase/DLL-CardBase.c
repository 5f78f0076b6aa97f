/* Заглушка DLL-CardBase.dll производителя (драйвер устройства CardBase) для Linux.
 * COM порты компьютера - папка COM_PORTS_DIR (или ports в текущей папке): файл COM<n> -
 * подключенное устройство, файл COM<n>.bin рядом с ним - его флеш-память.
 * Тексты ошибок в CP1251 (собирать с -fexec-charset=CP1251). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define SIZE_SECTOR      256
#define QUANTITY_SECTORS 256

static int  _port = -1;        /* открытое устройство, -1 если нет */
static int  _programm_mode = 0;
static int  _verified = 0;
static long _written = 0;      /* сколько байт записано с начала флеш-памяти */
static unsigned char _flash[SIZE_SECTOR * QUANTITY_SECTORS]; /* что получил WriteSector */

static void port_path(char *path, size_t size, int nport, const char *ext)
{
    const char *dir = getenv("COM_PORTS_DIR");
    snprintf(path, size, "%s/COM%d%s", dir ? dir : "ports", nport, ext);
}

static int error(char *text_error, int length, int res, const char *text)
{
    if (text_error != NULL && length > 0) snprintf(text_error, length, "%s", text);
    return res;
}

//=====================================================================
int CreateDevice(int nport, char *ermsg, int length)
{
    char path[4096], text[128];
    port_path(path, sizeof(path), nport, "");
    if (access(path, F_OK) != 0)
    {
        snprintf(text, sizeof(text), "Устройство не найдено на COM%d", nport);
        return error(ermsg, length, 1, text);
    }
    _port = nport;
    _programm_mode = 0;
    _verified = 0;
    return 0;
}

int CloseDevice(char *ermsg, int length)
{
    _port = -1;
    _programm_mode = 0;
    _verified = 0;
    return 0;
}

int IsCreateDevice(void)
{
    return _port < 0 ? -1 : 0;
}

//=====================================================================
int GetSizeSector(void)
{
    return SIZE_SECTOR;
}

int GetQuantitySectors(void)
{
    return QUANTITY_SECTORS;
}

//=====================================================================
// стирает флеш-память и переводит устройство в режим прошивания
int EnterInProgrammMode(char *text_error, int length)
{
    char path[4096];
    FILE *f;
    if (_port < 0) return error(text_error, length, 2, "Устройство не открыто");

    port_path(path, sizeof(path), _port, ".bin");
    if ((f = fopen(path, "wb")) == NULL) return error(text_error, length, 3, "Нет доступа к памяти устройства");
    fclose(f);

    memset(_flash, 0xFF, sizeof(_flash));
    _written = 0;
    _verified = 0;
    _programm_mode = 1;
    return 0;
}

// пишет первые SIZE_SECTOR байт data, за ними 32 байта синхронизации
int WriteSector(int sector, unsigned char *data, char *text_error, int length)
{
    char path[4096];
    FILE *f;
    size_t n;
    if (!_programm_mode) return error(text_error, length, 4, "Устройство не в режиме прошивания");
    if (sector < 0 || sector >= QUANTITY_SECTORS) return error(text_error, length, 5, "Неверный номер сектора");

    port_path(path, sizeof(path), _port, ".bin");
    if ((f = fopen(path, "r+b")) == NULL) return error(text_error, length, 3, "Нет доступа к памяти устройства");
    fseek(f, (long)sector * SIZE_SECTOR, SEEK_SET);
    n = fwrite(data, 1, SIZE_SECTOR, f);
    if (fclose(f) != 0 || n != SIZE_SECTOR) return error(text_error, length, 3, "Нет доступа к памяти устройства");

    memcpy(_flash + (long)sector * SIZE_SECTOR, data, SIZE_SECTOR);
    if (_written < (long)(sector + 1) * SIZE_SECTOR) _written = (long)(sector + 1) * SIZE_SECTOR;
    _verified = 0;
    return 0;
}

// сверяет первые length_file байт флеш-памяти с записанными
int Verification(int length_file, char *text_error, int length)
{
    char path[4096];
    static unsigned char read_back[sizeof(_flash)];
    FILE *f;
    size_t n;
    if (length_file < 0 || length_file > _written) return error(text_error, length, 6, "Записано меньше, чем длина прошивки");

    port_path(path, sizeof(path), _port, ".bin");
    if ((f = fopen(path, "rb")) == NULL) return error(text_error, length, 3, "Нет доступа к памяти устройства");
    n = fread(read_back, 1, length_file, f);
    fclose(f);
    if (n != (size_t)length_file || memcmp(read_back, _flash, length_file) != 0)
        return error(text_error, length, 7, "Прошивка не совпадает с записанной");

    _verified = 1;
    return 0;
}

// запускает программу устройства и выходит из режима прошивания
int StartProgramm(char *text_error, int length)
{
    if (!_verified) return error(text_error, length, 8, "Прошивка не проверена");
    _programm_mode = 0;
    _verified = 0;
    return 0;
}
