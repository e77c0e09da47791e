# Makes the test workbooks: each is written as a flat ODF sheet and saved as .xlsx by LibreOffice
# (shared strings and rich text as real files have them): python3 make_fixtures.py
import datetime, os, shutil, subprocess, tempfile, zipfile
from xml.sax.saxutils import escape

tmp = tempfile.mkdtemp()

class Bold(str):
    """A text cell whose second half is bold: saved as rich-text runs."""

def cell(v):
    if v is None:
        return '<table:table-cell/>'
    if isinstance(v, datetime.datetime):
        return '<table:table-cell office:value-type="date" office:date-value="%s"/>' % v.isoformat()
    if isinstance(v, (int, float)):
        return '<table:table-cell office:value-type="float" office:value="%r"/>' % v
    if isinstance(v, Bold):
        half = len(v) // 2
        text = '%s<text:span text:style-name="B">%s</text:span>' % (escape(v[:half]), escape(v[half:]))
    else:
        text = escape(v)
    return '<table:table-cell office:value-type="string"><text:p>%s</text:p></table:table-cell>' % text

def save(name, rows):
    body = "".join("<table:table-row>%s</table:table-row>" % "".join(cell(v) for v in r) for r in rows)
    src = os.path.join(tmp, os.path.splitext(name)[0] + ".fods")
    with open(src, "w", encoding="utf-8") as f:
        f.write('<?xml version="1.0" encoding="UTF-8"?><office:document'
            ' xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0"'
            ' xmlns:style="urn:oasis:names:tc:opendocument:xmlns:style:1.0"'
            ' xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0"'
            ' xmlns:table="urn:oasis:names:tc:opendocument:xmlns:table:1.0"'
            ' xmlns:fo="urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0"'
            ' office:version="1.2" office:mimetype="application/vnd.oasis.opendocument.spreadsheet">'
            '<office:automatic-styles><style:style style:name="B" style:family="text">'
            '<style:text-properties fo:font-weight="bold"/></style:style></office:automatic-styles>'
            '<office:body><office:spreadsheet><table:table table:name="Лист1">%s</table:table>'
            '</office:spreadsheet></office:body></office:document>' % body)
    subprocess.run(["soffice", "--headless", "--convert-to", "xlsx:Calc MS Excel 2007 XML", "--outdir", tmp, src],
        check=True, stdout=subprocess.DEVNULL)
    shutil.move(os.path.join(tmp, os.path.splitext(name)[0] + ".xlsx"), name)

save("wb-gi-1234567.xlsx", [
    ["Поставка на склад Минск"],
    ["№", "Артикул продавца", "Наименование", "Баркод", "Стикер", "Кол-во", "Цена"],
    [1, "R-01", "Ручка шариковая синяя", "4810000000011", "ST-1", 10, 1.5],
    [2, "R-02", Bold("Ручка гелевая"), "4810000000028", "ST-2", 5, "1,50"],
    [3, "P-01", "Пленка упаковочная", "4810000000035", None, 2, 12.25],
    ["Итого", None, None, None, None, 17, None],
    [4, "K-01", "Клей-карандаш", "4810000000042", "ST-4", 3, 2],
])
save("postavka.xlsx", [
    ["Поставка wb-gi-7654321 и WB-GI-1234567"],
    ["Товар", "Количество", "Цена, руб", "ШК"],
    ["Ручка шариковая красная", 4, 1.5, "4810000000059"],
    ["Пленка упаковочная", 1, 12.25, "4810000000035"],
    ["Ластик", "2", "0.83", "4810000000066"],
])
save("bad-supply.xlsx", [["Баркод", "Кол-во"], ["4810000000011", 3]])

WB_HEADER = ["Тип документа", "Артикул поставщика", "Баркод", "Название", "Кол-во",
    "Вайлдберриз реализовал Товар (Пр)", "Цена розничная с учетом согласованной скидки",
    "К перечислению Продавцу за реализованный Товар", "Вознаграждение Вайлдберриз (ВВ), без НДС",
    "НДС с Вознаграждения Вайлдберриз", "Услуги по доставке товара покупателю", "Общая сумма штрафов",
    "Хранение", "Удержания", "Платная приемка", "Стоимость участия в программе лояльности",
    "Сумма удержанная за начисленные баллы программы лояльности", "Дата продажи", "Страна"]
save("report_123456789.xlsx", [WB_HEADER,
    ["Продажа", "ART-1", "2000000000011", "Футболка", 2, 100, 110, 80, 10, 2, 5, 0, 0, 0, 0, 0, 0, "2024-01-15", "Беларусь"],
    ["Продажа", "ART-1", "2000000000011", "Футболка", 1, 50, 55, 40, 5, 1, 2.5, 0, 0, 0, 0, 0, 0, datetime.datetime(2024, 1, 20), "Россия"],
    ["Возврат", "ART-1", "2000000000011", "Футболка", 1, 50, 55, 40, 5, 1, 3, 0, 0, 0, 0, 0, 0, "17.01.2024", "Беларусь"],
    ["Продажа", None, "2000000000028", "Носки", 1, 30, 33, 24, 3, 0.6, 1, 0, 0, 0, 0, 0, 0, "2024-01-18", "Беларусь"],
    ["", None, None, None, 0, 0, 0, 0, 0, 0, 0, 4, 7, 2, 1.5, 0.5, 0.25, None, None],
])
with zipfile.ZipFile("weekly.zip", "w") as z:
    z.write("report_123456789.xlsx")
    z.writestr("~$report_123456789.xlsx", b"lock")
with open("report_123456789.xlsx", "rb") as src, open("report_123456789 (1).xlsx", "wb") as dst:
    dst.write(src.read())

save("vypiska.xlsx", [
    ["Выписка по счёту BY00ALFA30120000000000000000 за январь 2024"],
    ["Остаток на начало", None, None, None, None, None, None, 1000],
    ["Дата", "№ док.", "Корреспондент", "УНП корреспондента", "Назначение платежа", "Код платежа", "Дебет", "Кредит"],
    ["16.01.2024", "101", "ООО «ИМВБРБ»", "193630204", "Перечисление по отчёту 123456789", None, None, 79.5],
    ["17.01.2024", "102", "ИП Петров", "190000001", "Возврат займа", None, None, 50],
    ["18.01.2024", "103", "ИМНС по Советскому району", "100000001", "Налог УСН за 4 кв", "01001", 20, None],
    ["18.01.2024", "104", "Фонд социальной защиты", "100000002", "Взносы ФСЗН", None, 15, None],
    [datetime.datetime(2024, 1, 19), "105", "Иванов И.И.", None, "Заработная плата за декабрь", None, 300, None],
    ["19.01.2024", "106", "ОАО «Банк»", "100000003", "Комиссия за обслуживание", None, "2,50", None],
    ["20.01.2024", "107", "ООО «Поставщик»", "190000002", "Оплата за товар", None, 200, None],
    ["20.01.2024", "108", "ООО «Поставщик»", "190000002", "Оплата за товар по сч. 2", None, 100, None],
    [None, None, "Итого обороты", None, None, None, 637.5, 129.5],
])
save("other.xlsx", [["Прайс-лист"], ["Товар", "Цена"], ["Ручка", 1.5]])
shutil.rmtree(tmp)
