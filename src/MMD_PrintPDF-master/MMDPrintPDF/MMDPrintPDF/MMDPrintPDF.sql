-- Tables that Form1 reads and writes: the print queue and its error log.
CREATE TABLE autommd_printpdf (
    autommd_docno varchar(40),
    autommd_doc_ou int,
    autommd_doc_type varchar(40),
    autommd_date datetime,
    autommd_filename varchar(255),
    autommd_Printer varchar(255),
    AUTOMMD_NOOFCOPIES int,
    autommd_flag char(1),
    AUTOMMD_SUCCESS_CNT int,
    AUTOMMD_FAIL_CNT int
);

CREATE TABLE AUTOPRINT_MMD_ERRLOG (
    MMD_ERRLOG_DOCNO varchar(40),
    MMD_ERRLOG_DOC_OU int,
    MMD_ERRLOG_DOC_TYPE varchar(40),
    MMD_ERRLOG_PRINTER varchar(255),
    MMD_ERRLOG_REPORT_NAME varchar(255),
    MMD_ERRLOG_DATE datetime,
    MMD_ERRLOG_DESC varchar(2000)
);
