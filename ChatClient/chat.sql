-- Frm_Chat's chat records (OleDB.WriteContent and ReadContent).
CREATE TABLE IF NOT EXISTS chat (
  content TEXT,
  time1 DATETIME
);
